/*
 * Hosts a ViewRepliesPage in a native Android layout. The layout shows one comment, a header row
 * and its replies in a paged ListView, plus a composer for sending or editing a text, image,
 * video, audio or file reply. Page events (ShowCommentReplies, ShowEmptyMessage, CaptureMedia,
 * UpdateReplyCount) drive the list and the composer. Captured or picked media is passed through
 * keys in Helper.Instance.objectStore, uploaded by UploadMediaFile, and its returned reference is
 * posted by SubmitReply. Static viewModel, loader and paging counters are shared with the nested
 * scroll listener, which requests the next page when the list end is reached.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using XForms = Xamarin.Forms;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using System.Threading.Tasks;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using Plugin.FilePicker.Abstractions;
using Java.IO;
using FFImageLoading.Views;
using System.Collections.Generic;
using Xamarin.Forms.Platform.Android;
using FFImageLoading;
using CaptivatePrime.Resources;
using System.Threading;
using System.Linq;
using Android.Text;
using Plugin.FilePicker;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using AndroidX.SwipeRefreshLayout.Widget;
using CaptivatePrime.Services;
using System.Collections.Generic;
using CaptivatePrime.Services.Api;
using Splat;

[assembly: Xamarin.Forms.ExportRenderer(typeof(ViewRepliesPage), typeof(CaptivatePrime.Droid.ViewRepliesRenderer))]
namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Also acts as the ListView recycler listener, so bitmaps in rows that scroll off screen are
    /// released through OnMovedToScrapHeap.
    /// </summary>
    public class ViewRepliesRenderer : PageRenderer, AbsListView.IRecyclerListener
    {
        Android.Views.View view;
        Android.App.Activity activity;
        /// <summary>
        /// The static viewModel, loader and the two counters below are static so the nested
        /// RepliesScrollListener can reach them; they are shared by every instance of this
        /// renderer, and the most recently attached page overwrites them.
        /// </summary>
        static ViewRepliesViewModel viewModel;
        static ProgressBar loader;
        /// <summary>
        /// totalItemCount at the moment the scroll listener last asked for more replies; it stops
        /// repeated requests for the same list size, and ShowCommentReplies resets it to 0 after a
        /// first-page load.
        /// </summary>
        static int prevItemCount;
        /// <summary>
        /// Number of rows already handed to the adapter, used as the start index when appending the
        /// next page.
        /// </summary>
        static int prevCount;

        /// <summary>
        /// Rows in display order: the comment at index 0, the header Post at index 1, then the
        /// replies.
        /// </summary>
        List<Post> arrangedReplies;

        ListView replieslist;

        /// <summary>
        /// Locally captured image, video or audio file being uploaded; ResetReplyView deletes it
        /// from disk.
        /// </summary>
        Java.IO.File mediaFile;
        /// <summary>
        /// Reference returned by the upload; a non-null value makes SubmitReply send a FILE body
        /// instead of a TEXT body.
        /// </summary>
        string uploadedFile;
        /// <summary>
        /// File chosen with the file picker; ResetReplyView disposes it.
        /// </summary>
        Plugin.FilePicker.Abstractions.FileData attachedFile;

        ProgressBar mediaLoader;
        ImageViewAsync richMediaImage;
        ImageView richMediaVideo;
        TextView richMediaFile;
        ImageView commentImage;
        ImageView commentVideo;
        ImageView commentAudio;
        ImageView commentAttachment;
        ImageView commentShare;
        ImageView removeMedia;
        ImageView closeModal;
        TextView noRepliesLabel;
        EditText textComment;
        EditText richMediaComment;
        LinearLayout richMediaLayout;
        ImageViewAsync userImage;

        /// <summary>
        /// True while UploadMediaFile runs; OnTextChanged keeps the share button disabled while it
        /// is set.
        /// </summary>
        bool isFileUploadInProgress;

        /// <summary>
        /// Reply being edited; when it is set, SubmitReply patches this reply instead of posting a
        /// new one.
        /// </summary>
        Post editReply;
        /// <summary>
        /// Existing media reference of the reply being edited; when it is set, SubmitReply sends a
        /// FILE body flagged as an edit.
        /// </summary>
        string editReplyFile;
        /// <summary>
        /// Single header row object reused across list rebuilds, so UpdateReplyCount can change the
        /// count on the instance already in the list.
        /// </summary>
        Post header;
        SwipeRefreshLayout refreshLayout;

        /// <summary>
        /// Header Text values: REPLY_HEADER when replies are listed, REPLY_VIEW_HEADER when only
        /// the comment is shown.
        /// </summary>
        private string REPLY_HEADER = "Reply Header";
        private string REPLY_VIEW_HEADER = "Reply View";
        string currentCommentText = string.Empty;

        /// <summary>
        /// Keys into Helper.Instance.objectStore. CaptureMedia reads the three CAPTURED keys,
        /// PickAndAttachFile writes ATTACHMENT, and ResetReplyView removes all four.
        /// </summary>
        private string CAPTURED_IMAGE = "CapturedImage";
        private string CAPTURED_VIDEO = "CapturedVideo";
        private string CAPTURED_AUDIO = "CapturedAudio";
        private string ATTACHMENT = "Attachment";

        /// <summary>
        /// Set when the recorder is started, so analytics report "Audio-Captured" even if the
        /// upload later changes commentType from the file extension.
        /// </summary>
        bool isAudioCaptured;

        /// <summary>
        /// Analytics label sent with CommentPosted; media handlers set it, and UploadMediaFile
        /// overwrites it from the file extension.
        /// </summary>
        string commentType = "Text";
        /// <summary>
        /// Constructor used by the Xamarin runtime when it wraps an existing Java object; it
        /// initialises no fields.
        /// </summary>
        public ViewRepliesRenderer(IntPtr handle, JniHandleOwnership transfer)
        {

        }

        /// <summary>
        /// Constructor used by Xamarin.Forms to create the renderer for a page.
        /// </summary>
        public ViewRepliesRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<XForms.Page> e)
        {
            base.OnElementChanged(e);

            // Exits when the renderer is being detached from an old page or has no page, so
            // handlers are wired and the layout inflated only once for a new element.
            if (e.OldElement != null || Element == null)
            {
                return;
            }

            // Subscribe
            if (Element != null)
            {
                (Element as ViewRepliesPage).ShowCommentReplies += ShowCommentReplies;
                (Element as ViewRepliesPage).ShowEmptyMessage += ShowEmptyMessage;
                (Element as ViewRepliesPage).CaptureMedia += CaptureMedia;
                (Element as ViewRepliesPage).UpdateReplyCount += UpdateReplyCount;
                // Cached statically so the scroll listener and event handlers share the same view
                // model.
                viewModel = (Element as ViewRepliesPage).ViewModel;
            }

            // Inflation and refresh wiring are wrapped so that exceptions are swallowed; the
            // lookups below still use view.
            try
            {
                activity = Context as Activity;
                view = activity.LayoutInflater.Inflate(Resource.Layout.ViewRepliesLayout, this, false);
                loader = view.FindViewById<ProgressBar>(Resource.Id.loadingIndicatorBottom);
                loader.Visibility = Android.Views.ViewStates.Visible;

                refreshLayout = view.FindViewById<SwipeRefreshLayout>(Resource.Id.swipeRefreshComments);
                refreshLayout.Refresh += RefreshLayout_Refresh;
                AddView(view);
            }
            catch (Exception)
            {
                // ignored
            }

            // A fresh header for this page; ArrageReplies and ShowOnlyComment reuse it.
            header = new Post();

            Android.Widget.Toolbar toolbar = view.FindViewById<Android.Widget.Toolbar>(Resource.Id.viewRepliesToolBar);
            replieslist = view.FindViewById<ListView>(Resource.Id.replieslist);
            closeModal = view.FindViewById<ImageView>(Resource.Id.closeModal);
            noRepliesLabel = view.FindViewById<TextView>(Resource.Id.noRepliesLabel);

            commentImage = view.FindViewById<ImageView>(Resource.Id.commentImage);
            commentVideo = view.FindViewById<ImageView>(Resource.Id.commentVideo);
            commentAudio = view.FindViewById<ImageView>(Resource.Id.commentAudio);
            commentAttachment = view.FindViewById<ImageView>(Resource.Id.commentAttachment);
            commentShare = view.FindViewById<ImageView>(Resource.Id.commentShare);

            richMediaImage = view.FindViewById<ImageViewAsync>(Resource.Id.richMediaImage);
            richMediaVideo = view.FindViewById<ImageView>(Resource.Id.richMediaVideo);
            richMediaFile = view.FindViewById<TextView>(Resource.Id.richMediaFile);
            mediaLoader = view.FindViewById<ProgressBar>(Resource.Id.mediaLoader);
            removeMedia = view.FindViewById<ImageView>(Resource.Id.removeMedia);
            textComment = view.FindViewById<EditText>(Resource.Id.textComment);
            richMediaComment = view.FindViewById<EditText>(Resource.Id.richMediaComment);
            richMediaLayout = view.FindViewById<LinearLayout>(Resource.Id.richMediaLayout);
            userImage = view.FindViewById<ImageViewAsync>(Resource.Id.viewReplyUserImage);

            toolbar.Title = Strings.ViewReplies;

            textComment.Hint = Strings.TypeReply;
            richMediaComment.Hint = Strings.TypeReply;
            commentImage.Click += StartCameraActivity;
            commentVideo.Click += StartVideoActivity;
            commentAttachment.Click += PickAndAttachFile;
            commentAudio.Click += StartRecorderActivity;
            removeMedia.Click += RemoveMedia;
            closeModal.Click += CloseModal;
            commentShare.Click += SubmitReply;

            // Both editors feed OnTextChanged, which keeps currentCommentText and the share button
            // state in step with the visible editor.
            textComment.TextChanged += OnTextChanged;
            richMediaComment.TextChanged += OnTextChanged;
            textComment.FocusChange += OnFocusChanged;
            richMediaComment.FocusChange += OnFocusChanged;


            // Starts in plain-text mode, and the OnTextChanged call with empty text leaves the
            // share button disabled until the user types.
            textComment.Visibility = ViewStates.Visible;
            richMediaLayout.Visibility = ViewStates.Gone;
            OnTextChanged(null, EventArgs.Empty);

            AndroidUtils.LoadUserImage(userImage);


        }

        /// <summary>
        /// Pull-to-refresh reloads replies and the comment on thread-pool tasks; the token only
        /// stops the tasks if it is already cancelled when they start. ShowCommentReplies and
        /// ShowEmptyMessage turn the spinner off.
        /// </summary>
        private void RefreshLayout_Refresh(object sender, EventArgs e)
        {
            Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.GetCommentReplies), Helper.Instance.TokenSource.Token);
            Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.GetComment), Helper.Instance.TokenSource.Token);
        }

        /// <summary>
        /// Copies the view model's reply count onto the header object already in the list; no
        /// adapter notification is sent, so the row shows the new count when it is next bound.
        /// </summary>
        private void UpdateReplyCount(object sender, EventArgs e)
        {
            if (header != null)
            {
                if (viewModel?.comment != null)
                {
                    header.ReplyCount = viewModel.comment.ReplyCount;
                }
            }
        }

        /// <summary>
        /// When either editor has focus, focus is requested on it again after 300 ms; returning
        /// false from the timer callback makes the timer fire only once.
        /// </summary>
        private void OnFocusChanged(object sender, View.FocusChangeEventArgs e)
        {
            if (textComment.HasFocus)
            {
                XForms.Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                {
                    textComment.RequestFocus();
                    return false;
                });
            }
            else if (richMediaComment.HasFocus)
            {
                XForms.Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                {
                    richMediaComment.RequestFocus();
                    return false;
                });
            }
        }

        /// <summary>
        /// Loads a reply into the composer for editing, so the next SubmitReply patches it.
        /// </summary>
        public void PopulateEditReply(Post reply)
        {
            if (reply == null)
            {
                return;
            }

            // prefill the edit area
            editReply = reply;

            // Runs before editReplyFile is assigned because ResetReplyView clears editReplyFile
            // and any earlier media.
            ResetReplyView();
            if (!string.IsNullOrEmpty(reply.Text))
            {
                // Both editors get the text so it survives a switch between text and rich-media
                // mode.
                textComment.Text = reply.Text;
                richMediaComment.Text = reply.Text;
                commentShare.SetImageResource(Resource.Drawable.try_it_active);
                commentShare.Enabled = true;
            }

            // The pattern captures the content type only when the reply has a resource with a
            // non-null type; otherwise the composer stays in text mode.
            if (reply.Resource?.ContentType is var contentType && contentType != null)
            {
                editReplyFile = reply.Resource.Data;
                removeMedia.Visibility = ViewStates.Visible;
                textComment.Visibility = ViewStates.Gone;
                richMediaLayout.Visibility = ViewStates.Visible;

                if (contentType == "IMAGE")
                {
                    // Loads the remote image with up to 3 retries, 200 ms apart.
                    ImageService.Instance.LoadUrl(reply.Resource.Data).Retry(3, 200).Into(richMediaImage);

                    richMediaImage.Visibility = ViewStates.Visible;
                }
                else if (contentType == "VIDEO" || contentType == "AUDIO")
                {
                    // Video and audio both show the same placeholder icon.
                    richMediaVideo.Visibility = ViewStates.Visible;
                }
                else
                {
                    richMediaFile.Visibility = ViewStates.Visible;
                }
            }
        }

        /// <summary>
        /// Handles a loaded page of replies, either rebuilding the adapter for a first page or
        /// refresh, or appending only the rows that are new.
        /// </summary>
        private async void ShowCommentReplies(object sender, EventArgs e)
        {
            if (refreshLayout != null && refreshLayout.Refreshing)
            {
                refreshLayout.Refreshing = false;
            }
            // With no comment or no replies there is nothing to list; ShowEmptyMessage handles the
            // empty case.
            if (viewModel.comment == null || viewModel.ListItemSource.IsEmpty)
            {
                return;
            }

            // set loader and hide replies & no replies label until replies are loaded
            loader.Visibility = ViewStates.Gone;
            replieslist.Visibility = ViewStates.Visible;
            noRepliesLabel.Visibility = ViewStates.Gone;

            // Copies the source so the await below works on a snapshot rather than the live view
            // model collection.
            var items = new List<Post>(viewModel.ListItemSource);

            await Helper.Instance.GetVideosFromVideoID(items);

            ArrageReplies(items);

            // A new scroll and recycler listener is set on every call, replacing the previous one.
            replieslist.SetOnScrollListener(new RepliesScrollListener(replieslist));
            replieslist.SetRecyclerListener(this);


            // Ten or fewer replies means a first page or a refresh, so the whole adapter content
            // is replaced; more than ten means a later page was added.
            if (items.Count <= 10)
            {
                // few replies are fetched upon page open or if comment doesnt have any new replies
                // comment is always present at 0th item
                if (replieslist.Adapter == null)
                {
                    // The 100 passed here is the adapter's resource argument as given; rows come
                    // from arrangedReplies.
                    replieslist.Adapter = new ReplyViewAdapter(this, activity, 100, arrangedReplies);

                }
                else
                {
                    int itemCount = arrangedReplies.Count;
                    ((ReplyViewAdapter)replieslist.Adapter).Clear();
                    ((ReplyViewAdapter)replieslist.Adapter).AddAll(arrangedReplies.GetRange(0, itemCount));
                    ((ReplyViewAdapter)replieslist.Adapter).NotifyDataSetChanged();
                }

                // Example: 10 replies give 12 rows (comment, header, 10 replies), so prevCount
                // becomes 12, and prevItemCount is reset so scrolling to the end can trigger a
                // fetch again.
                prevCount = arrangedReplies.Count;
                prevItemCount = 0;

            }
            else
            {
                // replies added to existing adapter
                // prev count = 0
                // new count = 10
                // range = 10 -  0 = 10
                int range = arrangedReplies.Count - prevCount;
                ((ReplyViewAdapter)replieslist.Adapter).AddAll(arrangedReplies.GetRange(prevCount, range));
                ((ReplyViewAdapter)replieslist.Adapter).NotifyDataSetChanged();
                // Recorded so the next page appends from this point.
                prevCount = arrangedReplies.Count;

            }

        }

        /// <summary>
        /// Rebuilds the display list from scratch: comment, then the shared header carrying the
        /// reply count, then each reply in the given order.
        /// </summary>
        private void ArrageReplies(List<Post> comments)
        {
            // reset and clear arranged replies
            arrangedReplies = new List<Post>();
            // now add comment, header and then the other replies
            arrangedReplies.Add(viewModel.comment);
           
            // Recreated only if missing, so the same header instance is kept across rebuilds.
            if (header == null)
            {
                header = new Post();
            }

            header.ReplyCount = viewModel.comment.ReplyCount;
            header.Text = REPLY_HEADER;
            arrangedReplies.Add(header);

            for(int i =0; i< comments.Count;i++)
            {
                arrangedReplies.Add(comments[i]);
            }

        }

        /// <summary>
        /// Handles an empty reply list by showing just the comment and header, fetching the comment
        /// first if the view model lacks it.
        /// </summary>
        private async void ShowEmptyMessage(object sender, EventArgs e)
        {
            if (refreshLayout != null && refreshLayout.Refreshing)
            {
                refreshLayout.Refreshing = false;
            }
            if (viewModel.ListItemSource == null || viewModel.ListItemSource.IsEmpty)
            {
                bool shouldShowEmptyCommentMessage = true;
                if (viewModel.comment == null)
                {
                    // Reads the comment from the data store under key "comment_<id>"; Partial
                    // binds the comment id and token to GetComment to form the fetch callback.
                    var comment = await DataStore.Instance.GetObjectAndUpdate<Post>($"comment_{viewModel.commentId}",
                        new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetComment).Partial(viewModel.commentId, Helper.Instance.TokenSource.Token));
                    if (comment != null)
                    {
                        ShowOnlyComment(comment);
                    }
                    else
                    {
                        // With no comment available no adapter is set, and the list keeps whatever
                        // it showed.
                        shouldShowEmptyCommentMessage = false;
                    }
                }
                else
                {
                    ShowOnlyComment(viewModel.comment);
                }

                if (shouldShowEmptyCommentMessage)
                {
                    replieslist.Adapter = new ReplyViewAdapter(this, activity, 100, arrangedReplies);
                }
            }
            // Runs on every path, including a non-empty source, so the bottom loader never stays
            // visible after this event.
            loader.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Builds a two-row list: the comment and the header, with the header's CommentCount taken
        /// from the comment's ReplyCount and the view-header text.
        /// </summary>
        private void ShowOnlyComment(Post comment)
        {
            if (comment == null)
            {
                return;
            }

            // rearrange replies and show
            arrangedReplies = new List<Post>();
            arrangedReplies.Add(comment);

            if (header == null)
            {
                header = new Post();
            }

            header.CommentCount = comment.ReplyCount;
            header.Text = REPLY_VIEW_HEADER;
            arrangedReplies.Add(header);

        }

        /// <summary>
        /// True when any media is pending: a picked file, a captured file, or the file of a reply
        /// being edited.
        /// </summary>
        private bool FileAttachmentExists() => attachedFile != null || mediaFile != null || editReplyFile != null;

        /// <summary>
        /// Lets the user pick a document, checks its extension and uploads it.
        /// </summary>
        private async void PickAndAttachFile(object sender, EventArgs args)
        {
            // Switching media discards the current one, so the user confirms first; Cancel leaves
            // everything unchanged.
            if (FileAttachmentExists())
            {
                var alert = await AndroidUtils.DisplayAlert(Strings.Warning, Strings.MenuSwitchWarning, Strings.Continue, Strings.Cancel);
                if (!alert)
                {
                    return;
                }
            }

            // Clears any earlier media, deleting a captured file and disposing a picked one,
            // before picking the new file.
            ResetReplyView();
            commentType = "Document";

            try
            {
                attachedFile = await CrossFilePicker.Current.PickFile();
            }
            catch (Exception)
            {
                // pick file is already open, pop up for this exception will be shown
                attachedFile = null;
            }
         
            if (attachedFile == null)
            {
                mediaLoader.Visibility = ViewStates.Gone;
                return;
            }

            // Extension check, for example ".pdf" from the file name; an unsupported file is
            // disposed and nothing is uploaded.
            if (!Helper.Instance.IsMediaSupported(Path.GetExtension(attachedFile.FileName)))
            {
                AndroidUtils.DisplayToast(Strings.FileNotSupported);
                attachedFile?.Dispose();
                attachedFile = null;
                return;
            }

            // Stored under ATTACHMENT because UploadMediaFile reads the file by key.
            Helper.Instance.objectStore[ATTACHMENT] = attachedFile;

            commentAttachment.SetImageResource(Resource.Drawable.attachment_inactive);

            uploadedFile = await UploadMediaFile(ATTACHMENT);
            // On failure or cancellation the upload returns null, and UploadMediaFile has already
            // restored the loader and share button.
            if (uploadedFile != null && !string.IsNullOrEmpty(uploadedFile))
            {
                mediaLoader.Visibility = ViewStates.Gone;
                richMediaFile.Visibility = ViewStates.Visible;
                removeMedia.Visibility = ViewStates.Visible;
                commentShare.Enabled = true;
            }
           
            
        }




        /// <summary>
        /// Opens the audio recorder after confirming that any existing media will be replaced;
        /// CaptureMedia picks up the recording from the CAPTURED_AUDIO key.
        /// </summary>
        private async void StartRecorderActivity(object sender, EventArgs args)
        {
            if (FileAttachmentExists())
            {
                var alert = await AndroidUtils.DisplayAlert(Strings.Warning, Strings.MenuSwitchWarning, Strings.Continue, Strings.Cancel);
                if (!alert)
                {
                    return;
                }
            }

            ResetReplyView();
            commentType = "Audio-Captured";
            isAudioCaptured = true;

            Intent intent = new Intent(activity, typeof(RecorderActivity));
            // The NewTask flag is added only on API 23 and below or 28 and above; for example, API
            // 26 starts the activity without it.
            if ((int)Build.VERSION.SdkInt <= 23 || (int)Build.VERSION.SdkInt > 27)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }
            activity.StartActivity(intent);

        }

        /// <summary>
        /// Opens the camera in photo mode (IsImageCapture true); commentType becomes "Image" only
        /// when CaptureMedia handles the result.
        /// </summary>
        private async void StartCameraActivity(object sender, EventArgs args)
        {
            if (FileAttachmentExists())
            {
                var alert = await AndroidUtils.DisplayAlert(Strings.Warning, Strings.MenuSwitchWarning, Strings.Continue, Strings.Cancel);
                if (!alert)
                {
                    return;
                }
            }

            ResetReplyView();


            Intent intent = new Intent(activity, typeof(CameraActivity));
            intent.PutExtra("IsImageCapture", true);
            if ((int)Build.VERSION.SdkInt <= 23 || (int)Build.VERSION.SdkInt > 27)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }

            activity.StartActivity(intent);
        }

        /// <summary>
        /// Opens the same camera activity without the IsImageCapture extra, for video capture.
        /// </summary>
        private async void StartVideoActivity(object sender, EventArgs args)
        {
            if (FileAttachmentExists())
            {
                var alert = await AndroidUtils.DisplayAlert(Strings.Warning, Strings.MenuSwitchWarning, Strings.Continue, Strings.Cancel);
                if (!alert)
                {
                    return;
                }
            }

            ResetReplyView();


            commentType = "Video";
            Intent intent = new Intent(activity, typeof(CameraActivity));
            if ((int)Build.VERSION.SdkInt <= 23 || (int)Build.VERSION.SdkInt > 27)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }

            activity.StartActivity(intent);
        }

        /// <summary>
        /// Reacts to the page's CaptureMedia event by uploading whichever captured file is in the
        /// store; keys are checked in the order image, video, audio, and only the first one found
        /// is handled.
        /// </summary>
        private async void CaptureMedia(object sender, EventArgs args)
        {
            if (Helper.Instance.objectStore.ContainsKey(CAPTURED_IMAGE))
            {
                commentType = "Image";
                commentImage.SetImageResource(Resource.Drawable.camera_active);
                // The file reference is taken before the upload so the local file can be previewed
                // once the upload succeeds.
                Java.IO.File imageFile = (Java.IO.File)Helper.Instance.objectStore[CAPTURED_IMAGE];

                uploadedFile = await UploadMediaFile(CAPTURED_IMAGE);

                if (!string.IsNullOrEmpty(uploadedFile))
                {
                    richMediaImage.Visibility = ViewStates.Visible;

                    // Shows the local capture, downsampled to the preview's current size, with 3
                    // retries 200 ms apart.
                    ImageService.Instance.LoadFile(imageFile.Path).Retry(3, 200).DownSample(richMediaImage.Width, richMediaImage.Height).Into(richMediaImage);
                    removeMedia.Visibility = ViewStates.Visible;
                }
            }
            else if (Helper.Instance.objectStore.ContainsKey(CAPTURED_VIDEO))
            {
                commentType = "Video";
                commentVideo.SetImageResource(Resource.Drawable.video_active);
                uploadedFile = await UploadMediaFile(CAPTURED_VIDEO);
                if (!string.IsNullOrEmpty(uploadedFile))
                {
                    richMediaVideo.Visibility = ViewStates.Visible;
                    removeMedia.Visibility = ViewStates.Visible;
                }
            }
            else if (Helper.Instance.objectStore.ContainsKey(CAPTURED_AUDIO))
            {
                commentType = "Audio-Captured";
                commentAudio.SetImageResource(Resource.Drawable.audio_active);
                uploadedFile = await UploadMediaFile(CAPTURED_AUDIO);
                if (!string.IsNullOrEmpty(uploadedFile))
                {
                    // Audio reuses the video placeholder icon.
                    richMediaVideo.Visibility = ViewStates.Visible;
                    removeMedia.Visibility = ViewStates.Visible;
                }

            }
        }

        /// <summary>
        /// Re-enables the media buttons once an upload ends, having been disabled so a second
        /// capture or pick cannot start mid-upload.
        /// </summary>
        private void EnableMenuOptions()
        {
            commentImage.Enabled = true;
            commentVideo.Enabled = true;
            commentAudio.Enabled = true;
            commentAttachment.Enabled = true;
        }

        private void DisableMenuOptions()
        {
            commentImage.Enabled = false;
            commentVideo.Enabled = false;
            commentAudio.Enabled = false;
            commentAttachment.Enabled = false;
        }

        /// <summary>
        /// Uploads the media stored under key and returns its uploaded reference, or null if the
        /// key is absent, the upload is cancelled through removeMedia, or nothing comes back.
        /// </summary>
        private async Task<string> UploadMediaFile(string key)
        {
            textComment.Visibility = ViewStates.Gone;
            richMediaLayout.Visibility = ViewStates.Visible;
            // Carries the typed text into the rich-media editor, which replaces the plain editor
            // while media is attached.
            richMediaComment.Text = currentCommentText;

            mediaLoader.Visibility = ViewStates.Visible;
            // The remove button is shown during the upload so the user can cancel it; its
            // visibility is checked afterwards to detect that.
            removeMedia.Visibility = ViewStates.Visible;
            isFileUploadInProgress = true;

            // The share state is saved so it can be restored if the upload is cancelled or fails.
            var commentShareEnabled = commentShare.Enabled;
            commentShare.Enabled = false;
            commentShare.SetImageResource(Resource.Drawable.try_it);


            string uploadedFile = null;
            CancellationToken cancellationToken = CancellationToken.None;
            if (Helper.Instance.objectStore.ContainsKey(key))
            {
                if (key.Equals(ATTACHMENT))
                {
                    attachedFile = (FileData)Helper.Instance.objectStore[key];
                    using (var stream = attachedFile.GetStream())
                    {
                        //fallback to content resolver if stream cannot seek
                        Stream fallbackStream = null;
                        // Some picker streams cannot seek; a second stream opened through the
                        // ContentResolver from the file path is passed to the uploader as a
                        // fallback.
                        if (!stream.CanSeek)
                        {
                            fallbackStream = Application.Context.ContentResolver.OpenInputStream(Android.Net.Uri.Parse(attachedFile.FilePath));
                        }
                        try
                        {
                            commentType = Helper.Instance.GetMediaPostType(Path.GetExtension(attachedFile.FileName));

                            // A fresh upload cancellation source is created before the upload so
                            // RemoveMedia cancels this upload and not an older one.
                            Helper.Instance.RefreshUploadCancellationTokenSource();
                            DisableMenuOptions();
                            // StartNew returns a task of a task, so the double await unwraps the
                            // upload's result; LongRunning asks for a dedicated thread, and
                            // CancellationToken.None means only the upload source can cancel it.
                            uploadedFile = await await Task.Factory.StartNew(() =>
                            {
                                return SignedUpload.Instance.UploadFileToS3(attachedFile.FileName, stream, Helper.Instance.UploadCancellationTokenSource,
                                (bytesSent, totalBytesToSend, progressPercent) =>
                                {

                                },
                                AndroidUtils.Instance.GetMaxUploadPayloadSize()
                        , fallbackStream);

                            }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                            EnableMenuOptions();
                        }
                        finally
                        {
                            // Only the fallback stream is closed here; the using block disposes
                            // the picker stream after the awaited upload.
                            if (fallbackStream != null) fallbackStream.Close();
                        }
                    }
                }
                else
                {
                    mediaFile = (Java.IO.File)Helper.Instance.objectStore[key];

                    // commentType is derived from the extension of the captured file's name.
                    commentType = Helper.Instance.GetMediaPostType(Path.GetExtension(mediaFile.Name));

                    DisableMenuOptions();
                    uploadedFile = await await Task.Factory.StartNew(() =>
                    {
                        // Captured files are uploaded from their resolved path rather than a
                        // stream, and no cancellation source is passed on this path.
                        return SignedUpload.Instance.UploadFileToS3(mediaFile.Name, FilePath.ResolvePath(mediaFile.Path),
                                                                   (bytesSent, totalBytesToSend, progressPercent) => { },
                                                                    AndroidUtils.Instance.GetMaxUploadPayloadSize());

                    }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                    EnableMenuOptions();
                }

                isFileUploadInProgress = false;
                mediaLoader.Visibility = ViewStates.Gone;

                // media upload is cancelled
                if (removeMedia.Visibility == ViewStates.Gone)
                {
                    commentShare.Enabled = commentShareEnabled;
                    if (commentShareEnabled)
                    {
                        commentShare.SetImageResource(Resource.Drawable.try_it_active);
                    }
                    else
                    {
                        commentShare.SetImageResource(Resource.Drawable.try_it);
                    }

                    return null;
                }

                // media is not uploaded due to no internet
                if (uploadedFile == null)
                {
                    AndroidUtils.DisplayToast(Strings.NoInternetConnection);
                    commentShare.Enabled = commentShareEnabled;
                    if (commentShareEnabled)
                    {
                        commentShare.SetImageResource(Resource.Drawable.try_it_active);
                    }
                    else
                    {
                        commentShare.SetImageResource(Resource.Drawable.try_it);
                    }

                    return null;
                }
                // A successful upload always enables sharing, even with no text.
                commentShare.SetImageResource(Resource.Drawable.try_it_active);
                commentShare.Enabled = true;
                return uploadedFile;
            }

            return null;
        }

        /// <summary>
        /// Cancels a running attachment upload, then clears all media state; UploadMediaFile sees
        /// the hidden remove button and returns null.
        /// </summary>
        private void RemoveMedia(object sender, EventArgs args)
        {
            if (Helper.Instance.UploadCancellationTokenSource != null)
            {
                // to remove IO ex on active usage of stream
                // if upload is in progress, cancel it
                // this will restore the data, so no worries
                Helper.Instance.UploadCancellationTokenSource.Cancel();
            }
            ResetReplyView();
        }

        /// <summary>
        /// Returns the composer to plain-text mode, keeping the typed text and discarding all media
        /// state.
        /// </summary>
        private void ResetReplyView()
        {

            // Restores the last text from either editor; setting Text raises TextChanged, so
            // OnTextChanged runs again.
            textComment.Text = currentCommentText;
            if (string.IsNullOrEmpty(textComment.Text))
            {
                commentShare.SetImageResource(Resource.Drawable.try_it);
                commentShare.Enabled = false;
            }
            else
            {
                commentShare.SetImageResource(Resource.Drawable.try_it_active);
                commentShare.Enabled = true;
            }
            
            richMediaImage.Visibility = ViewStates.Gone;
            richMediaFile.Visibility = ViewStates.Gone;
            richMediaVideo.Visibility = ViewStates.Gone;
            removeMedia.Visibility = ViewStates.Gone;
            uploadedFile = null;
            // editReply itself is kept; only its attached file is dropped, so the edit becomes
            // text-only.
            editReplyFile = null;
            isFileUploadInProgress = false;
            isAudioCaptured = false;
            richMediaImage.SetImageDrawable(null);

            textComment.Visibility = ViewStates.Visible;
            richMediaLayout.Visibility = ViewStates.Gone;

            commentImage.SetImageResource(Resource.Drawable.camera);
            commentVideo.SetImageResource(Resource.Drawable.Video_thick);
            commentAttachment.SetImageResource(Resource.Drawable.attachment);
            commentAudio.SetImageResource(Resource.Drawable.audio);
            try
            {
                // choosing a mediaFile deletes the file object from store
                // so these checks are required
                attachedFile?.Dispose();
                // Deletes the captured file from disk; disposal or deletion errors are ignored.
                mediaFile?.Delete();
                attachedFile = null;
                mediaFile = null;
            }
            catch (Exception)
            {
                //ignored
            }

            // Store keys are removed so CaptureMedia cannot pick up stale media on a later event.
            Helper.Instance.RemoveKeyFromStore(CAPTURED_IMAGE);
            Helper.Instance.RemoveKeyFromStore(CAPTURED_VIDEO);
            Helper.Instance.RemoveKeyFromStore(CAPTURED_AUDIO);
            Helper.Instance.RemoveKeyFromStore(ATTACHMENT);

        }

        /// <summary>
        /// Posts a new reply or patches editReply, using the uploaded media reference when there is
        /// one, then resets the composer.
        /// </summary>
        private async void SubmitReply(object sender, EventArgs args)
        {
            // cannot submit if text is greater than 500
            if (currentCommentText.Length > 500)
            {
                AndroidUtils.DisplayToast(Strings.ReplyContains + currentCommentText.Length + Strings.PostTextMaxCharLimit);
                return;
            }
            // Disabled at once to prevent double submission; the catch blocks re-enable it.
            commentShare.Enabled = false;
            commentShare.SetImageResource(Resource.Drawable.try_it);

            Dictionary<string, object> bodyParams = null;
            if (editReplyFile != null)
            {
                // Edit of a reply that already had media: FILE body with the edit flag true;
                // uploadedFile is null unless new media was uploaded after the edit began.
                bodyParams = Helper.Instance.GeneratePostBodyParams("FILE", richMediaComment.Text, uploadedFile, postingType: "DEFAULT",
                                                                null, AndroidUtils.REPLY, editReply?.Id, true);
            }
            else if (uploadedFile != null)
            {
                bodyParams = Helper.Instance.GeneratePostBodyParams("FILE", richMediaComment.Text, uploadedFile, postingType: "DEFAULT",
                                                                null, AndroidUtils.REPLY, editReply?.Id, false);
            }
            else
            {
                commentType = "Text";
                // Text replies pass the text as both the body text and the content argument.
                bodyParams = Helper.Instance.GeneratePostBodyParams("TEXT", textComment.Text, textComment.Text, postingType: "DEFAULT",
                                                                null, AndroidUtils.REPLY, editReply?.Id);
            }

            try
            {
                HttpResponseMessage response = null;
                var service = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                if (editReply == null)
                {
                    response = await service.UserInitiated.PostReply(viewModel.comment.Id, bodyParams, Authorize.Instance.getAuthForHeader());
                }
                else
                {
                    response = await service.UserInitiated.PatchReply(editReply.Id, bodyParams, Authorize.Instance.getAuthForHeader());
                    // After a patch, the cached entry for that reply is removed from the store.
                    Helper.Instance.RemoveKeyFromStore(Helper.Instance.CreateKey(editReply.Id, AndroidUtils.REPLY));
                }

                try
                {
                    // Throws for a non-success status, which lands in the inner catch with a retry
                    // toast.
                    response.EnsureSuccessStatusCode();

                    //track analytics
                    if (editReply == null)
                    {
                        if (isAudioCaptured)
                        {
                            // Recorded audio is reported as "Audio-Captured" even if the extension
                            // mapping set another type.
                            commentType = "Audio-Captured";
                        }
                        var platform = XForms.DependencyService.Get<IPlatformServices>();
                        var properties = new Dictionary<string, string>
                                         {
                                             { "CommentFormat", "Reply" },
                                             { "CommentType", commentType },
                                         };
                        platform.trackAction1("CommentPosted", properties);
                    }
                    //refresh
                    textComment.Text = string.Empty;
                    richMediaComment.Text = string.Empty;
                    currentCommentText = string.Empty;
                    commentShare.SetImageResource(Resource.Drawable.try_it);

                    // if file upload done is done, refresh comment replies
                    // if file upload is not done, user should be able to submit multiple times
                    if (uploadedFile != null)
                    {
                        // File replies only show a processing message; the list is not reloaded
                        // for them.
                        AndroidUtils.DisplayToast(Strings.ReplyProcessMessage);
                    }
                    else
                    {
                        // show loader and hide replies list
                        loader.Visibility = ViewStates.Visible;
                        replieslist.Visibility = ViewStates.Gone;
                        // The toast is awaited before the replies and the comment are reloaded in
                        // the background.
                        await AndroidUtils.DisplayToastAsync(Strings.PostSuccessNoCuration);
                        ReloadReplies();
                    }


                    // Clears media and leaves edit mode whether a file or text was sent.
                    ResetReplyView();
                    editReply = null;
                }
                catch (Exception)
                {
                    AndroidUtils.DisplayToast(Strings.InternetTryAgain);
                    commentShare.SetImageResource(Resource.Drawable.try_it_active);
                    commentShare.Enabled = true;
                }
            }
            catch (Exception)
            {
                AndroidUtils.DisplayToast(Strings.InternetTryAgain);
                commentShare.SetImageResource(Resource.Drawable.try_it_active);
                commentShare.Enabled = true;
            }

        }

        /// <summary>
        /// Same reload as pull-to-refresh; results come back through the page's events.
        /// </summary>
        private void ReloadReplies()
        {
            Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.GetCommentReplies), Helper.Instance.TokenSource.Token);
            Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.GetComment), Helper.Instance.TokenSource.Token);
        }

        private void CloseModal(object sender, EventArgs args)
        {
            INavigationService navigationService = Locator.CurrentMutable.GetService<INavigationService>();
            // The returned task is not awaited.
            navigationService.PopModalAsync();
        }

        /// <summary>
        /// Sizes the inflated layout to exactly the renderer's bounds and places it at the origin,
        /// so it fills the page.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            var msw = MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            var msh = MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);

            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);
        }

        /// <summary>
        /// Keeps currentCommentText in step with the visible editor and enables sharing only when
        /// there is content and no upload is running.
        /// </summary>
        public void OnTextChanged(object sender, EventArgs args)
        {
            var textContent = textComment.Visibility == ViewStates.Visible ? textComment.Text : richMediaComment.Text;
            currentCommentText = textContent;
            if (!string.IsNullOrEmpty(textComment.Text))
            {
                // Whitespace is stripped only for the check: "  \n " in the plain editor gives "",
                // so sharing stays disabled.
                textContent = Regex.Replace(textComment.Text, @"\s+", "");
            }

            // Any non-empty text in the rich-media editor enables sharing, including
            // whitespace-only text.
            if ((!string.IsNullOrEmpty(textContent) || !string.IsNullOrEmpty(richMediaComment.Text)) && !isFileUploadInProgress)
            {
                commentShare.SetImageResource(Resource.Drawable.try_it_active);
                commentShare.Enabled = true;
            }
            else
            {
                commentShare.SetImageResource(Resource.Drawable.try_it);
                commentShare.Enabled = false;
            }

        }


        /// <summary>
        /// Watches list scrolling and requests the next page of replies when the last row becomes
        /// visible.
        /// </summary>
        private class RepliesScrollListener : Java.Lang.Object, AbsListView.IOnScrollListener
        {
            /// <summary>
            /// Kept from the constructor but not read by OnScroll.
            /// </summary>
            readonly ListView super;

            /// <summary>
            /// Hides the base Handle with a read-only getter; the private setter does nothing.
            /// </summary>
            public new IntPtr Handle { get { return base.Handle; } private set { } }

            public RepliesScrollListener()
            {

            }
            /// <summary>
            /// JNI activation constructor; it leaves super unset.
            /// </summary>
            public RepliesScrollListener(IntPtr handle, JniHandleOwnership transfer)
            {

            }

            public RepliesScrollListener(Context context)
            {

            }
            public RepliesScrollListener(ListView super)
            {
                this.super = super;
            }

            public new void Dispose()
            {
                base.Dispose();
            }

            /// <summary>
            /// Fetches more only at the bottom of the list, when no load is showing, when this list
            /// size has not already been requested, and when the source size is a non-zero multiple
            /// of 10, meaning the last page was full.
            /// </summary>
            public void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
            {
                // Example: first visible 5 plus 7 visible rows equals a total of 12, so the last
                // row is on screen.
                int position = firstVisibleItem + visibleItemCount;
                if (position != 0 && position == totalItemCount && loader.Visibility == ViewStates.Gone && prevItemCount != totalItemCount
                    && viewModel.ListItemSource.Count % 10 == 0 && viewModel.ListItemSource.Count != 0)
                {
                    // Remembered so further scroll events at the same size do not send the request
                    // again; the loader is hidden again by ShowCommentReplies or ShowEmptyMessage.
                    prevItemCount = totalItemCount;
                    loader.Visibility = ViewStates.Visible;
                    Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.FetchMoreReplies), Helper.Instance.TokenSource.Token);
                }
            }

            public void OnScrollStateChanged(AbsListView view, [GeneratedEnum] ScrollState scrollState)
            {

            }
        }

        /// <summary>
        /// Called for each row view the list moves to its scrap heap; its bitmaps are recycled
        /// there.
        /// </summary>
        public void OnMovedToScrapHeap(Android.Views.View view)
        {
            // this method is passed a view that is no longer displayed
            // here we can recyle our view
            AndroidUtils.Instance.RecycleBitmaps(view);
        }
    }
}
