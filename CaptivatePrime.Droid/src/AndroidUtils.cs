/*
 * Android-side helpers registered with the Xamarin.Forms DependencyService. They show toasts and
 * dialogs and build the action menus for posts, comments and replies. They apply optimistic upvote
 * and downvote changes against the authenticated API, fetch and cache bitmaps and video
 * thumbnails, and manage a rotating notification id and the download folder. A single static
 * Instance measures device RAM once at construction, and that whole-GB figure decides whether
 * bitmaps are cached, shrunk or recycled and how large an upload may be. The three menu builders
 * share the static currentOptions array: each overwrites it just before showing its dialog, and
 * the tap handler maps the tapped row index back through it, so each displayed row array and its
 * options array must be built in the same order. The vote handlers change the count TextView, the
 * icon and Post.MyVoteStatus before the request and undo them if the request throws; switching
 * between up and down goes through the opposite handler first.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using FFImageLoading;
using FFImageLoading.Views;
using FFImageLoading.Transformations;
using CaptivatePrime.Droid;
using CaptivatePrime.Model;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using CaptivatePrime.ViewModels;
using Plugin.DownloadManager;
using Plugin.DownloadManager.Abstractions;
using ModernHttpClient;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Text;
using Android.Widget;
using Android.Media;
using System.IO;
using Android.Text.Style;
using Android.OS;
using Android.Provider;
using Android.Database;
using static Android.Views.GestureDetector;
using static Android.Text.Method.LinkMovementMethod;
using Android.Graphics;
using Android.Graphics.Drawables;
using Java.Interop;
using static System.Math;
using System.IO.Compression;
using CaptivatePrime.Resources;
using AndroidX.Core.Content;
using AndroidX.Collection;
using Environment = Android.OS.Environment;
using Application = Android.App.Application;
using View = Android.Views.View;
using Plugin.FilePicker;
using Android.Views;
using CaptivatePrime.Services;

[assembly: Dependency(typeof(AndroidUtils))]
namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Holds the state the static helpers share: the item the last menu was built for, that menu's
    /// option keys, the navigation service, and one Instance whose caches and RAM figure the bitmap
    /// helpers read.
    /// </summary>
    public class AndroidUtils
    {
        // Enhancemnet #<26241> : Begin #
        public static string CAPTURED_IMAGE = "CapturedImage";
        /// <summary>
        /// Key names for captured media kinds, next to the captured image key above.
        /// </summary>
        public static string CAPTURED_VIDEO = "CapturedVideo";
        public static string CAPTURED_AUDIO = "CapturedAudio";
        // Enhancemnet #<26241> : End #

        //Enhancement #<30634> upvode and downvote
        public static string UPVOTE = "UPVOTE";

        /// <summary>
        /// Together with UPVOTE, the value kept in Post.MyVoteStatus for the signed-in user's vote
        /// on an item; the vote handlers treat null or an empty string as no vote.
        /// </summary>
        public static string DOWNVOTE = "DOWNVOTE";

        /// <summary>
        /// Vote kind sent to the vote endpoints, kept apart from the MyVoteStatus values above;
        /// both directions of a vote use the same kind, so removing an upvote sends UP to a Delete
        /// endpoint.
        /// </summary>
        public static string VOTE_TYPE_UP = "UP";

        public static string VOTE_TYPE_DOWN = "DOWN";

        /// <summary>
        /// Text values that mark list rows as section headers or footers rather than real items;
        /// UpdateVoting returns early for any post whose Text equals one of these six, so such rows
        /// never get vote bindings.
        /// </summary>
        public static string BOARD_HEADER = "Board Header";

        public static string BOARD_FOOTER = "Board Footer";

        public static string COMMENT_HEADER = "Comment Header";

        public static string COMMENT_VIEW_HEADER = "Comment View";

        public static string REPLY_HEADER = "Reply Header";

        public static string REPLY_VIEW_HEADER = "Reply View";

        public static string HEADER = "header";

        /// <summary>
        /// Post.Type values that select the post, comment or reply endpoint family in the vote
        /// handlers; a Type matching none of them sends no request at all.
        /// </summary>
        public static string POST = "post";

        public static string COMMENT = "comment";

        public static string REPLY = "reply";

        public static bool sIsStaticDocAlreadyOpened = false;

        /// <summary>
        /// Items the post, comment and reply menus were last built for; each builder overwrites its
        /// field every time a menu is shown.
        /// </summary>
        private static Post post = null;

        private static Post comment = null;

        private static Post reply = null;

        /// <summary>
        /// Option keys; the tap handlers compare the tapped entry of currentOptions against these
        /// keys instead of relying on a fixed row position, because the rows offered differ by
        /// ownership.
        /// </summary>
        private static string OPTION_EDIT = "OptionEdit";

        private static string OPTION_DELETE = "OptionDelete";

        private static string OPTION_REPORT = "OptionReport";

        private static string OPTION_MARK_ANSWER = "OptionMarkAnswer";

        /// <summary>
        /// Option keys of the menu built most recently, in the same order as its displayed rows. It
        /// is static and shared by all three builders, so it always reflects the last menu built,
        /// and a tap handler reads it by row index when the tap arrives.
        /// </summary>
        private static string[] currentOptions = null;

        /// <summary>
        /// Created during static initialization, so the RAM probe and both caches are set up the
        /// first time the class is touched; the static bitmap helpers reach the caches and
        /// TotalMemory through this Instance.
        /// </summary>
        public static AndroidUtils Instance = new AndroidUtils();

        /// <summary>
        /// Device RAM in whole gigabytes, rounded up. Values above 2 turn on bitmap caching in the
        /// video thumbnail helper and turn off recycling in RecycleBitmaps; the value also sets the
        /// upload limit.
        /// </summary>
        public int TotalMemory { get; private set; }

        /// <summary>
        /// Decoded bitmaps keyed by URL or video path. It holds 50 entries because Android's
        /// LruCache counts each entry as size 1 unless SizeOf is overridden, so this limit counts
        /// bitmaps, not bytes.
        /// </summary>
        public LruCache ImageBitmapCache { get; private set; }

        /// <summary>
        /// Cancellation sources of in-flight image downloads keyed by URL. With room for only 3
        /// entries, starting a fourth download under a new URL evicts the oldest entry and so
        /// cancels that download.
        /// </summary>
        public LRUCache ImageApiCache { get; private set; }

        /// <summary>
        /// Resolved once from the Splat locator when the class is loaded, so an INavigationService
        /// must already be registered before AndroidUtils is first used.
        /// </summary>
        public static INavigationService _navService = Locator.Current.GetService<INavigationService>();

        /// <summary>
        /// Needs Application.Context to be ready, since it queries ActivityManager for memory
        /// information.
        /// </summary>
        public AndroidUtils()
        {
            // Get an approximate representation of total memory in GBs.
            ActivityManager activityManager = (ActivityManager)Application.Context.GetSystemService(Context.ActivityService);
            ActivityManager.MemoryInfo memoryInfo = new ActivityManager.MemoryInfo();
            activityManager.GetMemoryInfo(memoryInfo);
            long totalMemBytes = memoryInfo.TotalMem;
            // MemoryInfo.TotalMem is in bytes; dividing by 1024^3 and rounding up gives whole GB,
            // e.g. 3.6 GB of RAM becomes 4. Later checks compare this value against 2 to decide
            // whether to cache or shrink bitmaps.
            TotalMemory = (int)Math.Ceiling(totalMemBytes * 1.0 / (1024 * 1024 * 1024));

            ImageBitmapCache = new LruCache(50);
            ImageApiCache = new LRUCache(3);


        }

        /// <summary>
        /// LruCache that cancels the download token of any entry pushed out because the cache is
        /// full, so only the most recent downloads keep running.
        /// </summary>
        public class LRUCache : LruCache
        {
            public LRUCache(int maxSize) : base(maxSize)
            {
            }

            /// <summary>
            /// Android passes evicted as true only when the size limit pushes an entry out;
            /// replacing a key with Put or calling Remove reports false, and that entry's token is
            /// left as it is.
            /// </summary>
            protected override void EntryRemoved(bool evicted, Java.Lang.Object key, Java.Lang.Object oldValue, Java.Lang.Object newValue)
            {
                if (evicted)
                {
                    // GetImageBitmap stores wrapped CancellationTokenSource values here; this cast
                    // assumes nothing else is put in the cache.
                    var task = ((JavaObjectWrapper<CancellationTokenSource>)oldValue).Value;
                    // Check the cancellation status in case the item was explicitly evicted.
                    if (task != null && !task.IsCancellationRequested)
                        task.Cancel();
                }
                base.EntryRemoved(evicted, key, oldValue, newValue);
            }
        }

        /// <summary>
        /// Wrapper to hold managed objects in Java LruCache
        /// </summary>
        /// <typeparam name="T">Managed object type.</typeparam>
        private class JavaObjectWrapper<T> : Java.Lang.Object
        {
            private T _managedObject;

            public JavaObjectWrapper(T managedObject)
            {
                _managedObject = managedObject;
            }

            public T Value
            {
                get { return _managedObject; }
            }
        }

        /// <summary>
        /// Worked values: 1 GB gives 2 MB, raised to the 5 MB floor; 4 GB gives 16 MB; 6 GB gives
        /// 64 MB, capped at 32 MB. The long multipliers keep the byte count out of int range.
        /// </summary>
        public long GetMaxUploadPayloadSize()
        {
            // Minimum upload limit = 5MB, maximum = 32MB.
            // Max upload payload = 2^(Total memory in GBs) * MB.
            return Math.Min(Math.Max(1 << TotalMemory, 5) * 1024L * 1024L, 32 * 1024L * 1024L);
        }

        /// <summary>
        /// Long toast centred on screen, built from Application.Context; it returns at once and
        /// does not wait for the toast to go away.
        /// </summary>
        public static void DisplayToast(string message)
        {
            Toast toast = Toast.MakeText(Application.Context, message, ToastLength.Long);
            toast.SetGravity(GravityFlags.Center, 0, 0);
            toast.Show();
        }

        /// <summary>
        /// Shows the same centred toast, but the returned task completes two seconds later, so
        /// callers can wait before refreshing. The delete handlers await it before calling the
        /// Helper refresh.
        /// </summary>
        public static async Task DisplayToastAsync(string message)
        {
            Toast toast = Toast.MakeText(Application.Context, message, ToastLength.Long);

            toast.SetGravity(GravityFlags.Center, 0, 0);
            toast.Show();

            await Task.Delay(2000);

        }

        /// <summary>
        /// Two-button dialog wrapped as an awaitable bool: the positive button gives true and the
        /// negative gives false. With the default empty nButton, no negative button is added. When
        /// the activity is finishing, no dialog is shown and the task is left pending; if building
        /// the dialog throws, the task completes with false.
        /// </summary>
        public static Task<bool> DisplayAlert(string title, string message,
                               string pButton, string nButton = "")
        {
            var tcs = new TaskCompletionSource<bool>();
            try
            {
                using (var dialog = new AlertDialog.Builder(MainActivity.sContext))
                {
                    if (!MainActivity.Instance.IsFinishing)
                    {
                        dialog.SetTitle(title);
                        dialog.SetMessage(message);
                        // TrySetResult instead of SetResult, so a second completion attempt on an
                        // already finished task is ignored rather than throwing.
                        dialog.SetPositiveButton(pButton, (sender, args) =>
                        {
                            tcs.TrySetResult(true);
                        });

                        // A null nButton makes Equals throw, which lands in the catch below and
                        // completes the task with false.
                        if (!nButton.Equals(""))
                        {
                            dialog.SetNegativeButton(nButton, (sender, args) =>
                            {
                                tcs.TrySetResult(false);
                            });
                        }
                        dialog.Show();
                    }

                }
            }
            catch (Exception e)
            {
                // Any failure while building or showing the dialog counts as a negative answer, so
                // awaiting callers still continue.
                tcs.TrySetResult(false);
            }
            return tcs.Task;
        }

        // Overload of DisplayAlert method for 3 buttons.

        public static Task<string> DisplayAlert(string title, string message,
                              string pButton, string neutralButton, string nButton)
        {
            // Three-button variant that resolves to the label of the tapped button, so callers
            // compare the result with the strings they passed in. A failure while building
            // resolves to nButton, the same as tapping the negative button.
            var tcs = new TaskCompletionSource<string>();
            try
            {
                using (var dialog = new AlertDialog.Builder(MainActivity.sContext))
                {
                    if (!MainActivity.Instance.IsFinishing)
                    {
                        dialog.SetTitle(title);
                        dialog.SetMessage(message);
                        dialog.SetPositiveButton(pButton, (sender, args) =>
                        {
                            tcs.TrySetResult(pButton);
                        });
                        dialog.SetNegativeButton(nButton, (sender, args) =>
                        {
                            tcs.TrySetResult(nButton);
                        });
                        dialog.SetNeutralButton(neutralButton, (sender, args) =>
                        {
                            tcs.TrySetResult(neutralButton);
                        });
                        dialog.Show();

                    }

                }
            }
            catch (Exception e)
            {
                tcs.TrySetResult(nButton);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Rewrites an image file on disk so that its pixels are upright according to its EXIF
        /// orientation tag. Files tagged normal, or tagged with any value other than the three
        /// rotations handled, are left untouched.
        /// </summary>
        public static void RotateImage(string filepath)
        {
            var originalOrientation = new ExifInterface(filepath).GetAttributeInt(ExifInterface.TagOrientation, (int)Android.Media.Orientation.Normal);
            int rotationAngle = 0;
            // In the EXIF standard, 6, 3 and 8 mean the stored image must be turned 90, 180 and
            // 270 degrees clockwise to display upright. Value 1 (normal) and the mirrored values
            // reach default and return without touching the file.
            switch (originalOrientation)
            {
                case 6:
                    rotationAngle = 90; break;
                case 3:
                    rotationAngle = 180; break;
                case 8:
                    rotationAngle = 270; break;
                default:
                    return;
            }

            // The whole file is read and decoded in memory before the rotated copy is made.
            var bytes = System.IO.File.ReadAllBytes(filepath);
            Bitmap bitmap = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
            Matrix matrix = new Matrix();
            // The pivot does not shift the result, because CreateBitmap with a matrix moves the
            // rotated bounds back to the origin.
            matrix.SetRotate(rotationAngle, bitmap.Width, bitmap.Height);
            Bitmap rotatedBitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);

            MemoryStream ms = new MemoryStream();
            // Re-encoded as JPEG at quality 100. Bitmap.Compress writes no EXIF data, so the
            // rewritten file has no orientation tag, and viewers do not turn it a second time.
            rotatedBitmap.Compress(Bitmap.CompressFormat.Jpeg, 100, ms);
            System.IO.File.WriteAllBytes(filepath, ms.ToArray());
        }

        /// <summary>
        /// Shows the action menu for a post: its creator gets Edit, Delete and Report, and everyone
        /// else gets only Report. The post is stored in the static post field before the menu is
        /// built.
        /// </summary>
        public static void CreatePostOptions(Post post)
        {
            //create the string array for the post menu items,the order of this array is very important as all switch cases depends on it.
            AndroidUtils.post = post;

            //menu items
            var report = new SpannableString(Strings.Report);
            report.SetSpan(new ForegroundColorSpan(Android.Graphics.Color.Red), 0, Strings.Report.Length, 0);

            var delete = new SpannableString(Strings.Delete);
            delete.SetSpan(new ForegroundColorSpan(Android.Graphics.Color.Red), 0, Strings.Delete.Length, 0);

            var edit = new SpannableString(Strings.Edit);

            SpannableString[] strArray = new SpannableString[] { };

            // Ownership means the creator's Id equals the signed-in user id. A missing CreatedBy
            // or Id makes the null-conditional chain give null, which is not equal to true, so
            // such a post counts as not owned.
            if (post.CreatedBy?.Id?.Equals(Authorize.Instance.getUserID()) == true)
            {
                //owner
                strArray = new SpannableString[] { edit, (delete), (report) };
                // Example: an owner tapping row 1 gives currentOptions[1], which is OPTION_DELETE
                // and matches the red Delete row in the same position.
                AndroidUtils.currentOptions = new string[] { OPTION_EDIT, OPTION_DELETE, OPTION_REPORT };
            }
            else
            {
                //non owner
                strArray = new SpannableString[] { (report) };
                AndroidUtils.currentOptions = new string[] { OPTION_REPORT };
            }

            //now create our menu
            var dlgPostOptions = new AlertDialog.Builder(MainActivity.Instance);
            // Resolved once here and captured by the tap handler for the analytics events sent on
            // edit, delete and report.
            IPlatformServices platfromServices = DependencyService.Get<IPlatformServices>();
            // e.Which is the index of the tapped row, mapped back through the shared
            // currentOptions array to an option key.
            dlgPostOptions.SetItems(strArray, async delegate (object sender, DialogClickEventArgs e)
            {

                if (currentOptions[e.Which].Equals(OPTION_EDIT))
                {
                    Dictionary<string, string> eventProperties = new Dictionary<string, string>();
                    eventProperties.Add("ReactionType", "edit");
                    platfromServices.trackAction1("reactionCaptured", eventProperties);
                    // Opens the post editor modally, passing this post as the one to edit and null
                    // as the first argument.
                    _navService.PushModalAsync(new CreatePostViewModel(null, AndroidUtils.post));
                }
                else if (currentOptions[e.Which].Equals(OPTION_DELETE))
                {
                    // Nothing is sent unless the user taps Continue; Cancel or a dialog failure
                    // both give false.
                    if (await DisplayAlert(Strings.ConfirmationRequired, Strings.PostDeleteWarning, Strings.Continue, Strings.Cancel))
                    {
                        HttpResponseMessage responseMessage = null;
                        try
                        {
                            // Uses the captured method argument post rather than the static field,
                            // so a later menu does not change which post is deleted.
                            responseMessage = await Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.DeletePost(post.Id, Authorize.Instance.getAuthForHeader(false));
                            // Throws on any non-success status, which sends control to the catch,
                            // where the status decides the message shown.
                            responseMessage.EnsureSuccessStatusCode();
                            Dictionary<string, string> eventProperties = new Dictionary<string, string>();
                            eventProperties.Add("ReactionType", "delete");
                            platfromServices.trackAction1("reactionCaptured", eventProperties);
                            await DisplayToastAsync(Strings.PostDeleteSuccess);//never use DisplayToast as it will crash after live
                            // Runs only after the two-second toast wait and only after a
                            // successful delete.
                            Helper.Instance.RefreshPostDelete();
                        }
                        catch (Exception)
                        {
                            // responseMessage stays null when the request itself threw, so only a
                            // real 401 reply shows the permission message; every other status and
                            // every network failure shows the generic network error.
                            if (responseMessage != null && responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                DisplayToast(Strings.NoPermissionDeletePost);
                                return;
                            }
                            DisplayToast(Strings.NetworkError);
                        }
                    }

                }
                else if (AndroidUtils.currentOptions[e.Which].Equals(AndroidUtils.OPTION_REPORT))
                {
                    // Report is confirmed first. The analytics event is sent before the request,
                    // so it is recorded even when reporting fails.
                    if (await DisplayAlert(Strings.ConfirmationRequired, Strings.PostReportWarning, Strings.Report, Strings.Cancel))
                    {
                        try
                        {
                            Dictionary<string, string> eventProperties = new Dictionary<string, string>();
                            eventProperties.Add("ReactionType", "report");
                            platfromServices.trackAction1("reactionCaptured", eventProperties);
                            var reqBody = Helper.Instance.ReportAbuseBodyParams(string.Empty);
                            var response = await Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.ReportPost(post.Id, reqBody, Authorize.Instance.getAuthForHeader(false));
                            response.EnsureSuccessStatusCode();
                            DisplayToast(Strings.PostReportSuccess);
                        }
                        catch (Exception)
                        {
                            // Every failure, a network error included, is shown to the user as
                            // already reported.
                            DisplayToast(Strings.AlreadyReportedError);
                        }
                    }
                }

            });

            // The menu is shown only while the activity is not finishing; currentOptions and post
            // are assigned either way.
            if (!MainActivity.Instance.IsFinishing)
            {
                dlgPostOptions.Create().Show();
            }

        }

        /// <summary>
        /// Loads the signed-in user's avatar into the given view, cropped to a circle and
        /// downsampled to the view's current width and height. User info comes from DataStore under
        /// the user id plus '_user'. Avatar URLs containing .svg fall back to the bundled 'user'
        /// resource.
        /// </summary>
        public static async Task LoadUserImage(ImageViewAsync userImage)
        {
            // Fetch user info, which contains the user profile image.

            UserInfo userInfo = await DataStore.Instance.GetObjectAndUpdate<UserInfo>(Authorize.Instance.getUserID() + "_user",
                                                              FetchFunctions.GetUserInfo);

            // Retry(3, 200) lets the image loader make up to three more attempts, 200 ms apart,
            // before giving up on the URL.
            if (!userInfo.AvatarUrl.Contains(".svg"))
            {
                // Set user image on KudosView toolbar :
                ImageService.Instance.LoadUrl(userInfo.AvatarUrl).Retry(3, 200)
                                             .Transform(new CircleTransformation())
                                            .DownSample(userImage.Width, userImage.Height)
                                             .Into(userImage);
            }
            else
            {
                // If profile image not available, show default image instead.
                ImageService.Instance.LoadCompiledResource("user")
                                            .Transform(new CircleTransformation())
                                             .DownSample(userImage.Width, userImage.Height)
                                             .Into(userImage);
            }
        }

        /// <summary>
        /// Toggles the user's upvote on a post, comment or reply and updates the UpVote icon and
        /// UpVoteCount text in the view optimistically. With no vote or a downvote, it adds an
        /// upvote, first removing the downvote through OnDownvoteClick. With an upvote, it removes
        /// it. The view must contain both children.
        /// </summary>
        public static async Task OnUpvoteClick(View view, Post post)
        {
            var apiService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
            ImageViewAsync upvote = view.FindViewById<ImageViewAsync>(Resource.Id.UpVote);
            TextView upvotecount = view.FindViewById<TextView>(Resource.Id.UpVoteCount);
            bool upvotedBeforeCall = false;
            string lastPostStatus = null;

            // string.IsNullOrEmpty already covers null, so the second test only has to catch an
            // existing downvote.
            if (string.IsNullOrEmpty(post.MyVoteStatus) || (post.MyVoteStatus != null && post.MyVoteStatus.Equals(DOWNVOTE)))
            {
                //try upvote
                //if already down voted, we need to down vote it first 
                if (post.MyVoteStatus != null && post.MyVoteStatus.Equals(DOWNVOTE))
                {
                    // Called while MyVoteStatus is still DOWNVOTE, which sends OnDownvoteClick
                    // down its undo path: it lowers the down count, clears MyVoteStatus and
                    // deletes the down vote. Only then is the upvote below applied.
                    await OnDownvoteClick(view, post);
                }

                try
                {
                    lastPostStatus = post.MyVoteStatus;
                    post.MyVoteStatus = UPVOTE;
                    // Example: a count of '7' shows '8' before the server replies, and the catch
                    // turns it back to '7' if the request throws.
                    upvotecount.Text = (Convert.ToInt32(upvotecount.Text) + 1).ToString();
                    upvote.SetImageResource(Resource.Drawable.Like_Theme_UpVoteHover);
                    upvotedBeforeCall = true;
                    HttpResponseMessage resp = null;
                    // post.Type picks the endpoint. An unknown type leaves resp null, and the
                    // null-conditional check below then raises nothing, so the optimistic change
                    // stays.
                    if (post.Type.Equals(POST))
                    {
                        resp = await apiService.UserInitiated.UpdatePostVote(post.Id, VOTE_TYPE_UP, Authorize.Instance.getAuthForHeader());
                    }
                    else if (post.Type.Equals(COMMENT))
                    {
                        resp = await apiService.UserInitiated.UpdateCommentVote(post.Id, VOTE_TYPE_UP, Authorize.Instance.getAuthForHeader());
                    }
                    else if (post.Type.Equals(REPLY))
                    {
                        resp = await apiService.UserInitiated.UpdateReplyVote(post.Id, VOTE_TYPE_UP, Authorize.Instance.getAuthForHeader());
                    }

                    resp?.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    if (upvotedBeforeCall)
                    {
                        upvotecount.Text = (Convert.ToInt32(upvotecount.Text) - 1).ToString();
                        upvote.SetImageResource(Resource.Drawable.Like_Theme_UpVote);
                        post.MyVoteStatus = lastPostStatus;
                    }
                    AndroidUtils.DisplayToast(Strings.InternetTryAgain);
                }
            }
            else if (post.MyVoteStatus != null && post.MyVoteStatus.Equals(UPVOTE))
            {
                //undo vote
                try
                {
                    lastPostStatus = post.MyVoteStatus;
                    post.MyVoteStatus = null;
                    // The count is lowered only when it stays at zero or above, and
                    // upvotedBeforeCall then tells the catch whether there is a change to undo.
                    // Example: '0' stays '0' and the icon keeps its highlighted image.
                    if ((Convert.ToInt32(upvotecount.Text) - 1) >= 0)
                    {
                        upvote.SetImageResource(Resource.Drawable.Like_Theme_UpVote);
                        upvotecount.Text = (Convert.ToInt32(upvotecount.Text) - 1).ToString();
                        upvotedBeforeCall = true;
                    }
                    HttpResponseMessage resp = null;
                    if (post.Type.Equals(POST))
                    {
                        // Removing a vote calls the Delete endpoints with the same vote kind that
                        // was used to add it.
                        resp = await apiService.UserInitiated.DeletePostVote(post.Id, VOTE_TYPE_UP, Authorize.Instance.getAuthForHeader());
                    }
                    else if (post.Type.Equals(COMMENT))
                    {
                        resp = await apiService.UserInitiated.DeleteCommentVote(post.Id, VOTE_TYPE_UP, Authorize.Instance.getAuthForHeader());
                    }
                    else if (post.Type.Equals(REPLY))
                    {
                        resp = await apiService.UserInitiated.DeleteReplyVote(post.Id, VOTE_TYPE_UP, Authorize.Instance.getAuthForHeader());
                    }

                    resp?.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    if (upvotedBeforeCall)
                    {
                        upvotecount.Text = (Convert.ToInt32(upvotecount.Text) + 1).ToString();
                        upvote.SetImageResource(Resource.Drawable.Like_Theme_UpVoteHover);
                        post.MyVoteStatus = lastPostStatus;
                    }
                    AndroidUtils.DisplayToast(Strings.InternetTryAgain);
                }
            }

        }

        /// <summary>
        /// Mirror of OnUpvoteClick for the DownVote and DownVoteCount children: it adds a downvote,
        /// first undoing an upvote through OnUpvoteClick, or removes an existing downvote.
        /// </summary>
        public static async Task OnDownvoteClick(View view, Post post)
        {
            var apiService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
            ImageViewAsync downvote = view.FindViewById<ImageViewAsync>(Resource.Id.DownVote);
            TextView downvotecount = view.FindViewById<TextView>(Resource.Id.DownVoteCount);
            bool downvotedBeforeCall = false;
            string lastPostStatus = null;
            if (string.IsNullOrEmpty(post.MyVoteStatus) || (post.MyVoteStatus != null && post.MyVoteStatus.Equals(UPVOTE)))
            {
                //if already up voted, we need to undo it first 
                if (post.MyVoteStatus != null && post.MyVoteStatus.Equals(UPVOTE))
                {
                    // MyVoteStatus is still UPVOTE here, so OnUpvoteClick takes its undo branch
                    // instead of adding a vote; neither handler's undo branch calls the other, so
                    // the two never recurse into each other.
                    await OnUpvoteClick(view, post);
                }


                //try downvote
                try
                {
                    lastPostStatus = post.MyVoteStatus;
                    post.MyVoteStatus = DOWNVOTE;
                    // Example: '2' becomes '3' at once; if the request throws, the catch restores
                    // '2', the plain icon and the previous status.
                    downvotecount.Text = (Convert.ToInt32(downvotecount.Text) + 1).ToString();
                    downvote.SetImageResource(Resource.Drawable.Like_Theme_DownVoteHover);
                    downvotedBeforeCall = true;
                    HttpResponseMessage resp = null;
                    if (post.Type.Equals(POST))
                    {
                        resp = await apiService.UserInitiated.UpdatePostVote(post.Id, VOTE_TYPE_DOWN, Authorize.Instance.getAuthForHeader());
                    }
                    else if (post.Type.Equals(COMMENT))
                    {
                        resp = await apiService.UserInitiated.UpdateCommentVote(post.Id, VOTE_TYPE_DOWN, Authorize.Instance.getAuthForHeader());
                    }
                    else if (post.Type.Equals(REPLY))
                    {
                        resp = await apiService.UserInitiated.UpdateReplyVote(post.Id, VOTE_TYPE_DOWN, Authorize.Instance.getAuthForHeader());
                    }

                    resp?.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    if (downvotedBeforeCall)
                    {
                        downvotecount.Text = (Convert.ToInt32(downvotecount.Text) - 1).ToString();
                        downvote.SetImageResource(Resource.Drawable.Like_Theme_DownVote);
                        post.MyVoteStatus = lastPostStatus;
                    }

                    AndroidUtils.DisplayToast(Strings.InternetTryAgain);
                }
            }
            else if (post.MyVoteStatus != null && post.MyVoteStatus.Equals(DOWNVOTE))
            {
                //undo vote
                try
                {
                    lastPostStatus = post.MyVoteStatus;
                    post.MyVoteStatus = null;
                    // Same zero floor as in the upvote undo: a count of '0' is left as it is, and
                    // the catch then has nothing to undo.
                    if ((Convert.ToInt32(downvotecount.Text) - 1) >= 0)
                    {
                        downvotecount.Text = (Convert.ToInt32(downvotecount.Text) - 1).ToString();
                        downvote.SetImageResource(Resource.Drawable.Like_Theme_DownVote);
                        downvotedBeforeCall = true;
                    }
                    HttpResponseMessage resp = null;
                    if (post.Type.Equals(POST))
                    {
                        resp = await apiService.UserInitiated.DeletePostVote(post.Id, VOTE_TYPE_DOWN, Authorize.Instance.getAuthForHeader());
                    }
                    else if (post.Type.Equals(COMMENT))
                    {
                        resp = await apiService.UserInitiated.DeleteCommentVote(post.Id, VOTE_TYPE_DOWN, Authorize.Instance.getAuthForHeader());
                    }
                    else if (post.Type.Equals(REPLY))
                    {
                        resp = await apiService.UserInitiated.DeleteReplyVote(post.Id, VOTE_TYPE_DOWN, Authorize.Instance.getAuthForHeader());
                    }

                    resp?.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    if (downvotedBeforeCall)
                    {
                        downvotecount.Text = (Convert.ToInt32(downvotecount.Text) + 1).ToString();
                        downvote.SetImageResource(Resource.Drawable.Like_Theme_DownVoteHover);
                        post.MyVoteStatus = lastPostStatus;
                    }
                    AndroidUtils.DisplayToast(Strings.InternetTryAgain);
                }
            }
        }

        /// <summary>
        /// Shows the action menu for a comment shown in a ViewPostRenderer. Comment owners get Edit
        /// and Delete, and everyone gets Report. When the parent post is a question owned by the
        /// signed-in user, a mark or unmark answer entry is added as well.
        /// </summary>
        public static void CreateCommentOptions(PageRenderer renderer, Post comment)
        {
            //create the string array for the post menu items,the order of this array is very important as all switch cases depends on it.
            AndroidUtils.comment = comment;
            bool isOp = false;
            // renderer must be a ViewPostRenderer: the as cast gives null for any other type, and
            // the next line then throws.
            var eachRenderer = renderer as ViewPostRenderer;
            // isOp records only that the parent post is a question; ownership of that post is
            // checked separately in the branches below.
            if (eachRenderer.getPostType() == "QUESTION")
            {
                isOp = true;
            }

            //menu items
            var report = new SpannableString(Strings.Report);
            report.SetSpan(new ForegroundColorSpan(Android.Graphics.Color.Red), 0, Strings.Report.Length, 0);

            var delete = new SpannableString(Strings.Delete);
            delete.SetSpan(new ForegroundColorSpan(Android.Graphics.Color.Red), 0, Strings.Delete.Length, 0);

            var edit = new SpannableString(Strings.Edit);

            // The label follows the current state, so a comment already marked correct offers
            // Unmark instead of Mark.
            var mark_answer = new SpannableString(comment.IsCorrectAnswer ? Strings.UnmarkRightAnswer : Strings.MarkRightAnswer);




            SpannableString[] strArray = new SpannableString[] { };

            // Resulting rows: a comment owner who owns the question gets Edit, Mark, Delete,
            // Report; other comment owners get Edit, Delete, Report; a question owner who did not
            // write the comment gets Mark, Report; anyone else gets Report.
            if (comment.CreatedBy?.Id?.Equals(Authorize.Instance.getUserID()) == true)
            {
                if (isOp)
                {
                    if (eachRenderer.getPostOwner()?.Id?.Equals(Authorize.Instance.getUserID()) == true)
                    {
                        //owner of post, owner of comment and question owner
                        strArray = new SpannableString[] { edit, (mark_answer), (delete), (report) };
                        AndroidUtils.currentOptions = new string[] { OPTION_EDIT, OPTION_MARK_ANSWER, OPTION_DELETE, OPTION_REPORT };
                    }
                    else
                    {
                        //owner of post, owner of comment and not question owner
                        strArray = new SpannableString[] { edit, (delete), (report) };
                        AndroidUtils.currentOptions = new string[] { OPTION_EDIT, OPTION_DELETE, OPTION_REPORT };
                    }
                }
                else
                {
                    //owner of post, owner of comment and not question owner
                    strArray = new SpannableString[] { edit, (delete), (report) };
                    AndroidUtils.currentOptions = new string[] { OPTION_EDIT, OPTION_DELETE, OPTION_REPORT };
                }
            }
            else
            {
                if (isOp)
                {
                    if (eachRenderer.getPostOwner()?.Id?.Equals(Authorize.Instance.getUserID()) == true)
                    {
                        //owner of post. op and not owner of comment
                        strArray = new SpannableString[] { (mark_answer), (report) };
                        AndroidUtils.currentOptions = new string[] { OPTION_MARK_ANSWER, OPTION_REPORT };
                    }
                    else
                    {
                        //owner of post. not op and not owner of comment
                        strArray = new SpannableString[] { (report) };
                        AndroidUtils.currentOptions = new string[] { OPTION_REPORT };
                    }
                }
                else
                {
                    //owner of post. not op and not owner of comment
                    strArray = new SpannableString[] { (report) };
                    AndroidUtils.currentOptions = new string[] { OPTION_REPORT };
                }
            }

            //now create our menu
            var dlgPostOptions = new AlertDialog.Builder(MainActivity.Instance);
            dlgPostOptions.SetItems(strArray, async delegate (object sender, DialogClickEventArgs e)
            {

                if (currentOptions[e.Which].Equals(OPTION_EDIT))
                {
                    // Edit is handed back to the renderer, which fills its own editor with this
                    // comment.
                    if (renderer != null && renderer is ViewPostRenderer)
                    {
                        (renderer as ViewPostRenderer).PopulateEditComment(comment);
                    }
                }
                else if (currentOptions[e.Which].Equals(OPTION_MARK_ANSWER))
                {
                    // Sends the negated flag, so the same entry toggles: a marked comment is
                    // unmarked and an unmarked one is marked.
                    var markRightAnswerBody = Helper.Instance.GenerateParamsForMarkingRightAnswer(comment.Id, !comment.IsCorrectAnswer);
                    HttpResponseMessage responseMessage = null;

                    try
                    {

                        responseMessage = await Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.MarkRightAnswer(comment.Id, markRightAnswerBody, Authorize.Instance.getAuthForHeader());
                        responseMessage.EnsureSuccessStatusCode();
                        // After a successful mark or unmark, calls
                        // Helper.Instance.RefreshCommentDelete, the same refresh used after a
                        // comment is deleted.
                        Helper.Instance.RefreshCommentDelete();
                    }
                    catch (Exception)
                    {
                        // As with deletes, only a real 401 reply shows the permission message, and
                        // anything else shows the network error.
                        if (responseMessage != null && responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            DisplayToast(Strings.NoPermissionMarkAnswer);
                            return;
                        }
                        DisplayToast(Strings.NetworkError);
                    }


                }

                else if (currentOptions[e.Which].Equals(OPTION_DELETE))
                {
                    // The comment is deleted only after the user confirms with Continue.
                    if (await DisplayAlert(Strings.ConfirmationRequired, Strings.CommentDeleteWarning, Strings.Continue, Strings.Cancel))
                    {
                        HttpResponseMessage responseMessage = null;
                        try
                        {

                            responseMessage = await Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.DeleteComment(comment.Id, Authorize.Instance.getAuthForHeader());
                            responseMessage.EnsureSuccessStatusCode();
                            await DisplayToastAsync(Strings.CommentDeleteSuccess);//never use DisplayToast as it will crash after live
                            Helper.Instance.RefreshCommentDelete();
                        }
                        catch (Exception)
                        {
                            if (responseMessage != null && responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                DisplayToast(Strings.NoPermissionDeleteComment);
                                return;
                            }
                            DisplayToast(Strings.NetworkError);
                        }
                    }

                }
                else if (currentOptions[e.Which].Equals(OPTION_REPORT))
                {
                    // Comments reuse the post report warning text in the confirmation dialog.
                    if ((await DisplayAlert(Strings.ConfirmationRequired, Strings.PostReportWarning, Strings.Report, Strings.Cancel) == true))
                    {
                        try
                        {
                            var reqBody = Helper.Instance.ReportAbuseBodyParams(string.Empty);
                            var response = await Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.ReportComment(comment.Id, reqBody, Authorize.Instance.getAuthForHeader());
                            response.EnsureSuccessStatusCode();
                            DisplayToast(Strings.CommentReportSuccess);
                        }
                        catch (Exception)
                        {
                            // Any failure is reported with the comment-specific already reported
                            // text.
                            DisplayToast(Strings.AlreadyReportedErrorComment);
                        }
                    }
                }
            });

            if (!MainActivity.Instance.IsFinishing)
            {
                dlgPostOptions.Create().Show();
            }

        }

        /// <summary>
        /// Reply menu with the same ownership rule as posts: reply owners get Edit, Delete and
        /// Report, and others get only Report. Edit is routed to a ViewRepliesRenderer.
        /// </summary>
        public static void CreateReplyOptions(PageRenderer renderer, Post reply)
        {
            //create the string array for the post menu items,the order of this array is very important as all switch cases depends on it.
            AndroidUtils.reply = reply;

            //menu items
            var report = new SpannableString(Strings.Report);
            report.SetSpan(new ForegroundColorSpan(Android.Graphics.Color.Red), 0, Strings.Report.Length, 0);

            var delete = new SpannableString(Strings.Delete);
            delete.SetSpan(new ForegroundColorSpan(Android.Graphics.Color.Red), 0, Strings.Delete.Length, 0);

            var edit = new SpannableString(Strings.Edit);

            SpannableString[] strArray = new SpannableString[] { };

            if (reply.CreatedBy?.Id?.Equals(Authorize.Instance.getUserID()) == true)
            {
                //owner
                strArray = new SpannableString[] { edit, (delete), (report) };
                AndroidUtils.currentOptions = new string[] { OPTION_EDIT, OPTION_DELETE, OPTION_REPORT };
            }
            else
            {
                //non owner
                strArray = new SpannableString[] { (report) };
                AndroidUtils.currentOptions = new string[] { OPTION_REPORT };
            }

            //now create our menu
            var dlgPostOptions = new AlertDialog.Builder(MainActivity.Instance);
            dlgPostOptions.SetItems(strArray, async delegate (object sender, DialogClickEventArgs e)
            {

                if (currentOptions[e.Which].Equals(OPTION_EDIT))
                {
                    // Unlike the comment menu, a renderer of another type is accepted here; Edit
                    // then does nothing.
                    if (renderer != null && renderer is ViewRepliesRenderer)
                    {
                        (renderer as ViewRepliesRenderer).PopulateEditReply(reply);
                    }
                }
                else if (currentOptions[e.Which].Equals(OPTION_DELETE))
                {
                    if (await DisplayAlert(Strings.ConfirmationRequired, Strings.ReplyDeleteWarning, Strings.Continue, Strings.Cancel))
                    {
                        HttpResponseMessage responseMessage = null;
                        try
                        {

                            responseMessage = await Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.DeleteReply(reply.Id, Authorize.Instance.getAuthForHeader());
                            responseMessage.EnsureSuccessStatusCode();
                            await DisplayToastAsync(Strings.ReplyDeleteSuccess);//never use DisplayToast as it will crash after live
                            Helper.Instance.RefreshReplyDelete();
                        }
                        catch (Exception)
                        {
                            if (responseMessage != null && responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                DisplayToast(Strings.NoPermissionDeleteReply);
                                return;
                            }
                            DisplayToast(Strings.NetworkError);
                        }
                    }

                }
                else if (currentOptions[e.Which].Equals(OPTION_REPORT))
                {
                    // The report confirmation reuses the post warning text, and failures reuse the
                    // comment error text.
                    if ((await DisplayAlert(Strings.ConfirmationRequired, Strings.PostReportWarning, Strings.Report, Strings.Cancel) == true))
                    {
                        try
                        {
                            var reqBody = Helper.Instance.ReportAbuseBodyParams(string.Empty);
                            var response = await Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.ReportReply(reply.Id, reqBody, Authorize.Instance.getAuthForHeader());
                            response.EnsureSuccessStatusCode();
                            DisplayToast(Strings.ReplyReportSuccess);
                        }
                        catch (Exception)
                        {
                            DisplayToast(Strings.AlreadyReportedErrorComment);
                        }
                    }
                }

            });

            // As with the other menus, the dialog is shown only while the activity is not
            // finishing.
            if (!MainActivity.Instance.IsFinishing)
            {
                dlgPostOptions.Create().Show();
            }

        }

        /// <summary>
        /// Binds the vote counts and icons of one item to its view and attaches the click handlers
        /// once. Section header and footer rows, and posts with null Text, are left untouched.
        /// </summary>
        public static void UpdateVoting(View view, Post post)
        {
            // display upvote downvote icons and values
            if (post.Text == null || post.Text.Equals(AndroidUtils.BOARD_HEADER) || post.Text.Equals(AndroidUtils.BOARD_FOOTER) ||
                    post.Text.Equals(AndroidUtils.COMMENT_HEADER) || post.Text.Equals(AndroidUtils.COMMENT_VIEW_HEADER) ||
                            post.Text.Equals(AndroidUtils.REPLY_HEADER) || post.Text.Equals(AndroidUtils.REPLY_VIEW_HEADER))
            {
                return;
            }
            var apiService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
            ImageViewAsync upvote = view.FindViewById<ImageViewAsync>(Resource.Id.UpVote);
            TextView upvotecount = view.FindViewById<TextView>(Resource.Id.UpVoteCount);
            ImageViewAsync downvote = view.FindViewById<ImageViewAsync>(Resource.Id.DownVote);
            TextView downvotecount = view.FindViewById<TextView>(Resource.Id.DownVoteCount);
            // Both icons are set to the plain images first, so a view bound earlier to another
            // vote state is cleared before the current vote is highlighted.
            upvotecount.Text = post.UpVote.ToString();
            downvotecount.Text = post.DownVote.ToString();
            upvote.SetImageResource(Resource.Drawable.Like_Theme_UpVote);
            downvote.SetImageResource(Resource.Drawable.Like_Theme_DownVote);
            if (post.MyVoteStatus != null)
            {
                if (post.MyVoteStatus.Equals(UPVOTE))
                {
                    upvote.SetImageResource(Resource.Drawable.Like_Theme_UpVoteHover);
                }
                else if (post.MyVoteStatus.Equals(DOWNVOTE))
                {
                    downvote.SetImageResource(Resource.Drawable.Like_Theme_DownVoteHover);
                }
            }

            // alreadyvoted is shared by both handlers created in this call, so while one vote
            // request is awaited, taps on either icon are ignored.
            bool alreadyvoted = false;
            // Handlers are attached only when the icon has none yet, so binding the same view
            // again keeps the first handlers, together with the view and post they captured.
            if (!upvote.HasOnClickListeners)
            {
                upvote.Click += async (a, b) =>
                {
                    if (!alreadyvoted)
                    {
                        alreadyvoted = true;
                        await OnUpvoteClick(view, post);
                        // Reset after the awaited call; the vote handlers catch their own request
                        // errors, so this line also runs after a failed request.
                        alreadyvoted = false;
                    }
                };
            }
            if (!downvote.HasOnClickListeners)
            {
                downvote.Click += async (a, b) =>
                {
                    if (!alreadyvoted)
                    {
                        alreadyvoted = true;
                        await OnDownvoteClick(view, post);
                        alreadyvoted = false;
                    }
                };
            }
        }

        /// <summary>
        /// Returns a bitmap for a URL: from the in-memory cache, from a bundled resource when the
        /// string does not start with http, or by downloading it. Returns null on any failure or
        /// when the download was cancelled.
        /// </summary>
        public static async Task<Bitmap> GetImageBitmap(string url, bool useCaching = false)
        {
            try
            {
                // Looked up before anything else, so a cached URL costs no request and returns the
                // cached Bitmap object itself.
                Bitmap imageBitmap = (Bitmap)Instance.ImageBitmapCache.Get(url);
                if (imageBitmap != null)
                {
                    return imageBitmap;
                }
                // https also starts with http. Any other string is treated as a compiled resource
                // name, decoded from PNG and returned without being cached.
                if (!url.StartsWith("http"))
                {
                    using (var stream = await ImageService.Instance.LoadCompiledResource(url).AsPNGStreamAsync())
                    {
                        imageBitmap = BitmapFactory.DecodeStream(stream);
                    }
                    return imageBitmap;
                }

                using (var client = new HttpClient(new NativeMessageHandler()))
                {
                    // Putting the token in ImageApiCache before the request lets three newer
                    // downloads under other URLs evict and cancel this one.
                    CancellationTokenSource cancelToken = new CancellationTokenSource();
                    var wrapper = new JavaObjectWrapper<CancellationTokenSource>(cancelToken);
                    Instance.ImageApiCache.Put(url, wrapper);
                    // Cancellation also calls CancelPendingRequests on this client, and the
                    // registration is removed when the using block ends.
                    using (cancelToken.Token.Register(() => client.CancelPendingRequests()))
                    {
                        HttpResponseMessage resp = await client.GetAsync(url, cancelToken.Token);
                        resp.EnsureSuccessStatusCode();
                        // Checked again after the response arrives, because an eviction can cancel
                        // the token after the request has completed.
                        if (cancelToken.IsCancellationRequested)
                        {
                            resp?.Dispose();
                            return null;
                        }
                        imageBitmap = await BitmapFactory.DecodeStreamAsync(await resp.Content.ReadAsStreamAsync());
                        if (imageBitmap == null)
                        {
                            return null;
                        }

                        // Caching happens when the caller asks for it or the device has more than
                        // 2 GB, and cached bitmaps are returned at full size.
                        if (useCaching || Instance.TotalMemory > 2)
                        {
                            Instance.ImageBitmapCache.Put(url, imageBitmap);
                            return imageBitmap;
                        }

                        if (cancelToken.IsCancellationRequested)
                        {
                            imageBitmap?.Dispose();
                            return null;
                        }
                        // Otherwise the bitmap is scaled so its longer side becomes 512 px.
                        // Example: 2048x1536 gives a ratio of 0.25 and 512x384; a 256x128 image
                        // gives a ratio of 2 and is enlarged to 512x256.
                        double ratio = 512.0 / Math.Max(imageBitmap.Width, imageBitmap.Height);
                        return Bitmap.CreateScaledBitmap(imageBitmap, (int)Math.Round(imageBitmap.Width * ratio), (int)Math.Round(imageBitmap.Height * ratio), false);
                    }
                }

            }
            catch
            {
                // Failures of any kind, including cancellation and non-success status codes, come
                // back as null.
                return null;
            }
        }

        /// <summary>
        /// Returns a frame from near the start of a video as a thumbnail. It is cached by path only
        /// on devices with more than 2 GB, and a cache hit skips the retriever entirely.
        /// </summary>
        public static Bitmap RetriveThumbnailFromVideo(string videoPath)
        {
            Bitmap bitmap = (Bitmap)Instance.ImageBitmapCache.Get(videoPath);
            if (bitmap != null)
            {
                return bitmap;
            }

            Bitmap imageBitmap = null;
            MediaMetadataRetriever mediaMetadataRetriever = null;

            try
            {
                mediaMetadataRetriever = new MediaMetadataRetriever();
#pragma warning disable XI0008 // 'MediaMetadataRetriever.SetDataSource(string, IDictionary<string, string>)' needs a nullable argument as part of its signature.
                // An empty header dictionary selects the SetDataSource overload that takes a URI
                // string, with no extra request headers.
                mediaMetadataRetriever.SetDataSource(videoPath, new Dictionary<string, string>());
#pragma warning restore XI0008 // 'MediaMetadataRetriever.SetDataSource(string, IDictionary<string, string>)' needs a nullable argument as part of its signature.
                // The time is in microseconds, so 1 asks for the frame at the very start; this
                // overload returns a nearby sync frame.
                imageBitmap = mediaMetadataRetriever.GetFrameAtTime(1);
            }
            catch
            {
                // Returning here still runs the finally block, so the retriever is released on
                // failure too.
                return null;
            }
            finally
            {
                mediaMetadataRetriever?.Dispose();
            }

            if (Instance.TotalMemory > 2 && imageBitmap != null)
            {
                // A null frame from GetFrameAtTime is not put, because LruCache rejects null
                // values.
                Instance.ImageBitmapCache.Put(videoPath, imageBitmap);
            }
            return imageBitmap;
        }


        /*
            returns currently saved notification id . If it doesn't exist, it creates a new one;
        from 100 - 200, then resets to 100 again
        */
        public int getCurrentNotificationId()
        {

            ISharedPreferences gcmNotificationIds = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            try
            {
                // On first use, 100 is stored and returned; later calls return the stored value
                // unchanged, because incrementAndSaveNotificationId does the advancing.
                if (gcmNotificationIds.Contains("NotificationID"))
                {
                    
                    int noOfIds = gcmNotificationIds.GetInt("NotificationID", 100);
                    return gcmNotificationIds.GetInt("NotificationID", 100);
                }
                else
                {

                    // Commit writes synchronously, so the key already exists when this method
                    // returns.
                    gcmNotificationIds.Edit().PutInt("NotificationID", 100).Commit();
                }
            }
            catch (Exception ex)
            {
            }
            // Also returned when reading the preferences throws.
            return 100;
        }

        /*
       Gives the CrossDownloadManager its implementation for retrieving the download file path. On Android, returns  [Downloads]/CaptivatePrimeMobile/[filename]
        */
        public static void RegisterDownloadPathForAndroid()
        {
            // Runs for every download to name its target file, creating the folder on demand, so a
            // folder deleted between downloads is recreated.
            CrossDownloadManager.Current.PathNameForDownloadedFile = file => {
                var attachment = Helper.Instance.GetFileNameFromUrl(file.Url);
                var dir = System.IO.Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath, "CaptivatePrimeMobile");

                if (!System.IO.Directory.Exists(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }
                //it is important to return the name you want to use as your filename
                return System.IO.Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath, "CaptivatePrimeMobile", attachment);
            };
        }

        /// <summary>
        /// Stores the id after notifId, wrapping to 100 once it would pass 200: 150 stores 151, and
        /// 200 stores 100. Pair it with getCurrentNotificationId after an id has been used.
        /// </summary>
        public void incrementAndSaveNotificationId(int notifId)
        {

            ISharedPreferences gcmNotificationIds = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            if ((notifId + 1) <= 200)
            {
                gcmNotificationIds.Edit().PutInt("NotificationID", notifId + 1).Commit();
            }
            else
            {
                gcmNotificationIds.Edit().PutInt("NotificationID", 100).Commit();
            }
        }

        /// <summary>
        ///  Removes bitmaps from the corresponding views
        /// </summary>
        /// <param name="view">View.</param>
        public void RecycleBitmaps(View view)
        {
            // Recycling happens only on devices with 2 GB or less.
            if (Instance.TotalMemory > 2)
            {
                // Don't recycle if we don't need to reclaim memory.
                return;
            }

            try
            {
                // Only the postImage and media children are cleared; every other image in the view
                // keeps its bitmap.
                var imageview = view?.FindViewById<ImageView>(Resource.Id.postImage);
                if (imageview != null)
                {
                    try
                    {
                        Bitmap bitmap = (imageview.Drawable as BitmapDrawable)?.Bitmap;
                        if (bitmap != null)
                        {
                            // Recycle frees the pixel memory, so the image view is cleared right
                            // after and no longer draws the recycled bitmap.
                            bitmap.Recycle();
                            bitmap.Dispose();
                            imageview.SetImageBitmap(null);
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
                var imageview1 = view?.FindViewById<ImageView>(Resource.Id.media);
                if (imageview1 != null)
                {
                    try
                    {
                        Bitmap bitmap = (imageview1.Drawable as BitmapDrawable)?.Bitmap;
                        if (bitmap != null)
                        {
                            bitmap.Recycle();
                            bitmap.Dispose();
                            imageview1.SetImageBitmap(null);
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
