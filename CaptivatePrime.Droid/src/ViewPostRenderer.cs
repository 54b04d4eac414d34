/*
 * Drives the Android screen that shows one post with its comment thread, and a composer for adding
 * or editing a comment. When the page's element is attached, a layout is inflated and wired up.
 * The page then raises events that fill the list with the post, a count header and the loaded
 * comments, or with the post alone when there are none. The composer switches between a plain text
 * box and a rich-media panel: captured or picked media is uploaded first, and the returned key is
 * sent with the comment text through the authorised API. Media passes through
 * Helper.Instance.objectStore under fixed keys, and a few static fields are shared with the nested
 * scroll listener, which asks the view model for further comments.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using CaptivatePrime.Droid;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO;
using CaptivatePrime.Services.Api;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using FFImageLoading;
using FFImageLoading.Views;
using CaptivatePrime.Services;
using AndroidX.SwipeRefreshLayout.Widget;
using View = Android.Views.View;
using ListView = Android.Widget.ListView;
using ProgressBar = Android.Widget.ProgressBar;

[assembly: ExportRenderer(typeof(ViewPostPage), typeof(CaptivatePrime.Droid.ViewPostRenderer))]
namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Renders ViewPostPage natively and, as the list's recycler listener, frees the bitmaps of
    /// rows that leave the screen.
    /// </summary>
    public class ViewPostRenderer : PageRenderer, AbsListView.IRecyclerListener
    {
        View view;
        Activity activity;
        /// <summary>
        /// Static, together with loader, prevItemCount and prevCount, so the nested
        /// CommentsScrollListener can reach them without an instance; they are shared by every
        /// renderer instance, and each OnElementChanged overwrites viewModel.
        /// </summary>
        static ViewPostViewModel viewModel;
        static ProgressBar loader;
        /// <summary>
        /// Marker text put on the header Post when comments exist; ShowOnlyPost uses
        /// COMMENT_VIEW_HEADER instead, so the header row carries which of the two variants it is.
        /// </summary>
        string COMMENT_HEADER = "Comment Header";
        string COMMENT_VIEW_HEADER = "Comment View";
        /// <summary>
        /// Keys into Helper.Instance.objectStore: CaptureMedia checks the three capture keys,
        /// PickAndAttachFile writes ATTACHMENT, and ResetCommentView removes all four.
        /// </summary>
        string CAPTURED_IMAGE = "CapturedImage";
        string CAPTURED_VIDEO = "CapturedVideo";
        string CAPTURED_AUDIO = "CapturedAudio";
        string ATTACHMENT = "Attachment";
        /// <summary>
        /// Text of whichever input box is visible, kept by OnTextChanged; SubmitComment checks it
        /// against the 500-character limit, and ResetCommentView and UploadMediaFile copy it
        /// between the two boxes.
        /// </summary>
        string currentCommentText = string.Empty;
        /// <summary>
        /// Label sent with the CommentPosted analytics action; set per media path, then overwritten
        /// with the type derived from the file extension during upload.
        /// </summary>
        string commentType = "Text";
        /// <summary>
        /// Items bound to the list: index 0 is the post, index 1 the header Post, and comments
        /// follow from index 2.
        /// </summary>
        List<Post> arrangedComments;
        /// <summary>
        /// prevItemCount stops the scroll listener from fetching twice for the same list size;
        /// prevCount is how many arranged items the adapter already holds, so only newer ones are
        /// appended.
        /// </summary>
        static int prevItemCount;
        static int prevCount;
        Java.IO.File mediaFile;
        /// <summary>
        /// Key returned by a finished upload; a non-null value makes SubmitComment send a file
        /// comment.
        /// </summary>
        string uploadedFile;
        FileData attachedFile;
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
        TextView noCommentsLabel;
        EditText textComment;
        EditText richMediaComment;
        LinearLayout richMediaLayout;
        ImageViewAsync userImage;
        ListView commentlist;
        /// <summary>
        /// True only while UploadMediaFile waits on the upload, so OnTextChanged keeps the share
        /// button disabled during that time.
        /// </summary>
        bool isFileUploadInProgress;
        /// <summary>
        /// Comment being edited; when set, SubmitComment patches it instead of posting a new one.
        /// </summary>
        Post editComment;
        /// <summary>
        /// Resource URL of the edited comment's existing media; it counts as an attachment and
        /// makes SubmitComment send a FILE body.
        /// </summary>
        string editCommentFile;
        /// <summary>
        /// Header Post reused between refreshes so UpdateCommentCount can change its count in
        /// place.
        /// </summary>
        Post header;
        SwipeRefreshLayout refreshLayout;
        /// <summary>
        /// Remembers that the media came from the recorder, because UploadMediaFile replaces
        /// commentType with the type derived from the file extension.
        /// </summary>
        private bool isAudioCaptured = false;

        public ViewPostRenderer(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { }

        public ViewPostRenderer(Context context) : base(context) { }

        /// <summary>
        /// Runs once per new element: subscribes to the page's four events, takes the view model,
        /// inflates the layout and wires every control. Returning when OldElement is set means a
        /// reused renderer does not subscribe its handlers a second time.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);

            if (e.OldElement != null || Element == null)
            {
                return;
            }

            if (Element != null)
            {
                (Element as ViewPostPage).ShowPostComments += ShowPostComments;
                (Element as ViewPostPage).ShowEmptyMessage += ShowEmptyMessage;
                (Element as ViewPostPage).CaptureMedia += CaptureMedia;
                (Element as ViewPostPage).UpdateCommentCount += UpdateCommentCount;
                viewModel = (Element as ViewPostPage).ViewModel;
            }
            try
            {
                activity = Context as Activity;
                // Inflated with attachToRoot false and added by AddView below; OnLayout later
                // sizes it to fill the renderer.
                view = activity.LayoutInflater.Inflate(Resource.Layout.mainpage, this, false);

                loader = view.FindViewById<ProgressBar>(Resource.Id.wheel);
                // The loader stays visible until ShowPostComments or ShowEmptyMessage hides it.
                loader.Visibility = ViewStates.Visible;

                refreshLayout = view.FindViewById<SwipeRefreshLayout>(Resource.Id.refreshlayout);
                refreshLayout.Refresh += RefreshLayout_Refresh;

                AddView(view);
            }
            catch (Exception ex)
            {

            }

            // Fresh header for this element; ArrangeComments and ShowOnlyPost fill in its count
            // and marker text.
            header = new Post();
            Android.Widget.Toolbar toolbar = view.FindViewById<Android.Widget.Toolbar>(Resource.Id.toolbar);
            commentlist = view.FindViewById<ListView>(Resource.Id.commentlist);
            closeModal = view.FindViewById<ImageView>(Resource.Id.closeModal);
            noCommentsLabel = view.FindViewById<TextView>(Resource.Id.commentnotfound);

            commentImage = view.FindViewById<ImageView>(Resource.Id.commentImage);
            commentVideo = view.FindViewById<ImageView>(Resource.Id.commentVideo);
            commentAudio = view.FindViewById<ImageView>(Resource.Id.commentAudio);
            commentAttachment = view.FindViewById<ImageView>(Resource.Id.commentAttachment);
            commentShare = view.FindViewById<ImageView>(Resource.Id.commentShare);
            richMediaImage = view.FindViewById<ImageViewAsync>(Resource.Id.richMediaImage);
            richMediaVideo = view.FindViewById<ImageView>(Resource.Id.richMediaVideo);
            richMediaFile = view.FindViewById<TextView>(Resource.Id.richMediaFile);
            mediaLoader = view.FindViewById<ProgressBar>(Resource.Id.richMediaLoader);
            removeMedia = view.FindViewById<ImageView>(Resource.Id.removeMedia);
            textComment = view.FindViewById<EditText>(Resource.Id.text_comment);
            richMediaComment = view.FindViewById<EditText>(Resource.Id.rich_media_comment);
            richMediaLayout = view.FindViewById<LinearLayout>(Resource.Id.richMediaLayout);
            userImage = view.FindViewById<ImageViewAsync>(Resource.Id.userImage);
            toolbar.Title = CaptivatePrime.Resources.Strings.ViewPost;
            textComment.Hint = CaptivatePrime.Resources.Strings.TypeComment;
            richMediaComment.Hint = CaptivatePrime.Resources.Strings.TypeComment;


            // Each media button first asks before replacing pending media; the share button
            // submits the comment.
            commentImage.Click += StartCameraActivity;
            commentVideo.Click += StartVideoActivity;
            commentAttachment.Click += PickAndAttachFile;
            commentAudio.Click += StartRecorderActivity;
            removeMedia.Click += RemoveMedia;
            closeModal.Click += CloseModal;
            commentShare.Click += SubmitComment;
            textComment.TextChanged += OnTextChanged;
            richMediaComment.TextChanged += OnTextChanged;
            textComment.FocusChange += OnFocusChange;
            richMediaComment.FocusChange += OnFocusChange;

            textComment.Visibility = ViewStates.Visible;
            richMediaLayout.Visibility = ViewStates.Gone;
            // Called directly once so the share button starts in the state that matches the empty
            // boxes, which is disabled.
            OnTextChanged(null, EventArgs.Empty);
            AndroidUtils.LoadUserImage(userImage);
            // With ShowKeyboard, waits 600 ms, focuses the text box and forces the soft keyboard
            // open; returning false from the timer callback makes it run only once.
            if (viewModel != null && viewModel.ShowKeyboard)
            {
                Device.StartTimer(TimeSpan.FromMilliseconds(600), () =>
                {
                    textComment.RequestFocus();
                    (activity.GetSystemService(Context.InputMethodService) as Android.Views.InputMethods.InputMethodManager)?.ToggleSoftInput(Android.Views.InputMethods.ShowFlags.Forced, Android.Views.InputMethods.HideSoftInputFlags.None);
                    return false;
                });
            }
        }

        /// <summary>
        /// Pull to refresh reloads the comments and the post by running the view model commands on
        /// background threads; the spinner is turned off by ShowPostComments or ShowEmptyMessage
        /// rather than here.
        /// </summary>
        private void RefreshLayout_Refresh(object sender, EventArgs e)
        {
            Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.GetPostComments), Helper.Instance.TokenSource.Token);
            Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.GetPost), Helper.Instance.TokenSource.Token);
        }

        /// <summary>
        /// Copies the view model's comment count onto the shared header Post; nothing happens when
        /// the header or the post is missing.
        /// </summary>
        private void UpdateCommentCount(object sender, EventArgs e)
        {
            if (header != null)
            {
                if (viewModel?.post != null)
                {
                    header.CommentCount = viewModel.post.CommentCount;
                }
            }
        }

        /// <summary>
        /// Whichever box has focus requests it again 300 ms later, once, since the timer callback
        /// returns false.
        /// </summary>
        private void OnFocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (textComment.HasFocus)
            {
                Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                {
                    textComment.RequestFocus();
                    return false;
                });
            }
            else if (richMediaComment.HasFocus)
            {
                Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                {
                    richMediaComment.RequestFocus();
                    return false;
                });
            }
        }

        /// <summary>
        /// Both getters read the post from the shared static view model and expect viewModel.post
        /// to be loaded.
        /// </summary>
        public UserInfo getPostOwner()
        {
            return viewModel.post.CreatedBy;
        }

        public string getPostType()
        {
            return viewModel.post.PostingType;
        }

        /// <summary>
        /// Loads an existing comment into the composer for editing. editComment is set before
        /// ResetCommentView because the reset clears editCommentFile and media but leaves
        /// editComment alone. The text goes into both boxes so it is kept whichever mode is shown.
        /// When the comment carries a resource, its URL becomes editCommentFile and the rich-media
        /// panel shows a preview chosen by content type.
        /// </summary>
        public void PopulateEditComment(Post comment)
        {
            if (comment == null)
            {
                return;
            }
            editComment = comment;
            ResetCommentView();

            // Setting Text raises TextChanged; the share button is then enabled explicitly here.
            if (!string.IsNullOrEmpty(comment.Text))
            {
                var commentText = comment.Text;

                textComment.Text = commentText;
                richMediaComment.Text = commentText;



                commentShare.SetImageResource(Resource.Drawable.CommentEnableButton);
                commentShare.Enabled = true;
            }
            // The null-conditional makes a comment without a Resource count as text only.
            var contentType = comment.Resource?.ContentType;

            if (contentType != null)
            {
                editCommentFile = comment.Resource.Data;
                removeMedia.Visibility = ViewStates.Visible;
                textComment.Visibility = ViewStates.Gone;
                richMediaLayout.Visibility = ViewStates.Visible;
                if (contentType == "IMAGE")
                {
                    // Image comments load the remote image, retried up to 3 times with 200 ms
                    // between tries.
                    ImageService.Instance.LoadUrl(comment.Resource.Data).Retry(3, 200).Into(richMediaImage);
                    richMediaImage.Visibility = ViewStates.Visible;
                }
                else if (contentType == "VIDEO" || contentType == "AUDIO")
                {
                    // Video and audio share the one video preview icon; any other content type
                    // shows the file label.
                    richMediaVideo.Visibility = ViewStates.Visible;
                }
                else
                {
                    richMediaFile.Visibility = ViewStates.Visible;
                }
            }
        }

        /// <summary>
        /// Called when comments have loaded. Copies the source, lets Helper resolve video data for
        /// the items, rebuilds arrangedComments, then fills the adapter. Up to ten comments is
        /// treated as a first page, so the adapter is created or fully replaced; more than ten is
        /// treated as a later page, and only items past prevCount are appended.
        /// </summary>
        private async void ShowPostComments(object sender, EventArgs e)
        {
            if (refreshLayout != null)
            {
                if (refreshLayout.Refreshing)
                {
                    refreshLayout.Refreshing = false;
                }
            }
            // Nothing is shown without a post or without comments; ShowEmptyMessage handles the
            // empty case.
            if (viewModel.post == null || viewModel.ListItemSource.IsEmpty)
            {
                return;
            }
            loader.Visibility = ViewStates.Gone;
            noCommentsLabel.Visibility = ViewStates.Gone;
            commentlist.Visibility = ViewStates.Visible;

            List<Post> listitemSource = new List<Post>(viewModel.ListItemSource);

            await Helper.Instance.GetVideosFromVideoID(listitemSource);

            ArrangeComments(listitemSource);
            commentlist.SetOnScrollListener(new CommentsScrollListener(commentlist));
            commentlist.SetRecyclerListener(this);
            // Example: ten comments give twelve arranged items (post, header, ten comments), so
            // prevCount becomes 12.
            if (listitemSource.Count <= 10)
            {
                if (commentlist.Adapter == null)
                {
                    commentlist.Adapter = new CommentViewAdapter(this, activity, 100, arrangedComments);
                }
                else
                {
                    int count = arrangedComments.Count;
                    (commentlist.Adapter as CommentViewAdapter).Clear();
                    (commentlist.Adapter as CommentViewAdapter).AddAll(arrangedComments.GetRange(0, count));
                    (commentlist.Adapter as CommentViewAdapter).NotifyDataSetChanged();
                }
                prevCount = arrangedComments.Count;
                // Resetting prevItemCount lets the scroll listener fetch again for a list that was
                // rebuilt from scratch.
                ViewPostRenderer.prevItemCount = 0;
            }
            else
            {
                // Example: after a second page of ten, arrangedComments holds 22 items; count = 22
                // - 12 = 10 and GetRange(12, 10) appends only the new comments. This relies on the
                // earlier items keeping their positions.
                int count = arrangedComments.Count - prevCount;
                (commentlist.Adapter as CommentViewAdapter).AddAll(arrangedComments.GetRange(prevCount, count));
                (commentlist.Adapter as CommentViewAdapter).NotifyDataSetChanged();
                prevCount = arrangedComments.Count;
            }
        }

        /// <summary>
        /// Builds the list order: the post, then the header with the post's comment count and
        /// COMMENT_HEADER, then the comments in the order given. Without a view model, the comments
        /// are used alone, with no post or header row.
        /// </summary>
        private void ArrangeComments(List<Post> comments)
        {
            if (viewModel != null)
            {
                arrangedComments = new List<Post>();
                arrangedComments.Add(viewModel.post);

                if (header == null)
                {
                    header = new Post();
                }
                header.CommentCount = viewModel.post.CommentCount;
                header.Text = COMMENT_HEADER;
                arrangedComments.Add(header);
                for (int i = 0; i < comments.Count; i ++)
                {
                    arrangedComments.Add(comments[i]);
                }
            }
            else
            {
                arrangedComments = comments;
            }
        }

        /// <summary>
        /// With no comments, shows the post and a COMMENT_VIEW_HEADER row only. If the post itself
        /// is not loaded, it is fetched through DataStore under "post_" plus the id; when that also
        /// yields null, the adapter is left as it was. The loader is hidden in every case.
        /// </summary>
        private async void ShowEmptyMessage(object sender, EventArgs e)
        {
            if (refreshLayout != null)
            {
                if (refreshLayout.Refreshing)
                {
                    refreshLayout.Refreshing = false;
                }
            }
            // Unlike ShowPostComments, a null ListItemSource is also handled here.
            if (viewModel.ListItemSource == null || viewModel.ListItemSource.IsEmpty)
            {
                bool shouldShowEmptyPostMessage = true;
                if (viewModel.post == null)
                {
                    Post post = await DataStore.Instance.GetObjectAndUpdate<Post>("post_" + viewModel.postId, FuncExtensions.Partial<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetPost, viewModel.postId, Helper.Instance.TokenSource.Token));
                    if (post != null)
                    {
                        ShowOnlyPost(post);
                    }
                    else
                    {
                        shouldShowEmptyPostMessage = false;
                    }
                }
                else
                {
                    ShowOnlyPost(viewModel.post);
                }
                if (shouldShowEmptyPostMessage)
                {
                    commentlist.Adapter = new CommentViewAdapter(this, activity, 100, arrangedComments);
                }
            }

            loader.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Makes arrangedComments just the post and a header marked COMMENT_VIEW_HEADER; a null
        /// post leaves the list untouched.
        /// </summary>
        private void ShowOnlyPost(Post post)
        {
            if (post == null)
            {
                return;
            }
            arrangedComments = new List<Post>();
            arrangedComments.Add(post);
            if (header == null)
            {
                header = new Post();
            }
            header.CommentCount = post.CommentCount;
            header.Text = COMMENT_VIEW_HEADER;
            arrangedComments.Add(header);
        }

        /// <summary>
        /// True when any kind of media is pending: a picked file, a captured file, or the edited
        /// comment's existing file.
        /// </summary>
        private bool FileAttachmentExists()
        {
            return attachedFile != null || mediaFile != null || editCommentFile != null;
        }

        /// <summary>
        /// Asks before replacing existing media, and declining keeps it. The composer is then
        /// reset, a file is picked, and files with unsupported extensions are rejected and
        /// disposed. An accepted file is put into the object store, because UploadMediaFile reads
        /// it from there by key.
        /// </summary>
        private async void PickAndAttachFile(object sender, EventArgs args)
        {
            if (FileAttachmentExists() && (await AndroidUtils.DisplayAlert(CaptivatePrime.Resources.Strings.Warning, CaptivatePrime.Resources.Strings.MenuSwitchWarning, CaptivatePrime.Resources.Strings.Continue, CaptivatePrime.Resources.Strings.Cancel)) == false)
            {
                return;
            }
            ResetCommentView();
            commentType = "Document";

            // A failing picker is treated the same as a cancelled pick.
            try
            {
                attachedFile = await CrossFilePicker.Current.PickFile();
            }
            catch (Exception ex)
            {
                attachedFile = null;
            }
            if (attachedFile == null)
            {
                mediaLoader.Visibility = ViewStates.Gone;
                return;
            }
            if (Helper.Instance.IsMediaSupported(Path.GetExtension(attachedFile.FileName)) == false)
            {
                AndroidUtils.DisplayToast(CaptivatePrime.Resources.Strings.FileNotSupported);
                // Disposing releases the picked file, and clearing the field stops
                // FileAttachmentExists from reporting it.
                attachedFile?.Dispose();
                attachedFile = null;
                return;
            }


            Helper.Instance.objectStore[ATTACHMENT] = attachedFile;
            commentAttachment.SetImageResource(Resource.Drawable.CommentFocusAttachment);
            // The upload shows the loader; on success the file label replaces it.
            uploadedFile = await UploadMediaFile(ATTACHMENT);

            //If uploadedFile is null or empty, do nothing.
            if (!string.IsNullOrEmpty(uploadedFile))
            {
                mediaLoader.Visibility = ViewStates.Gone;
                richMediaFile.Visibility = ViewStates.Visible;
                removeMedia.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Starts the recorder after the same replace confirmation; isAudioCaptured is set after
        /// the reset because ResetCommentView clears it.
        /// </summary>
        private async void StartRecorderActivity(object sender, EventArgs args)
        {
            if (FileAttachmentExists() && (await AndroidUtils.DisplayAlert(CaptivatePrime.Resources.Strings.Warning, CaptivatePrime.Resources.Strings.MenuSwitchWarning, CaptivatePrime.Resources.Strings.Continue, CaptivatePrime.Resources.Strings.Cancel)) == false)
            {
                return;
            }
            ResetCommentView();
            commentType = "Audio-Captured";
            isAudioCaptured = true;
            Intent intent = new Intent(activity, typeof(RecorderActivity));
            // API levels 24 to 27 start the activity without NewTask, and every other level adds
            // the flag. Example: on level 28 the flag is set, on level 26 it is not.
            if ((int)Build.VERSION.SdkInt <= 23 || (int)Build.VERSION.SdkInt > 27)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }
            activity.StartActivity(intent);
        }

        /// <summary>
        /// Image capture opens CameraActivity with IsImageCapture set to true; StartVideoActivity
        /// opens the same activity without that extra.
        /// </summary>
        private async void StartCameraActivity(object sender, EventArgs args)
        {
            if (FileAttachmentExists() && (await AndroidUtils.DisplayAlert(CaptivatePrime.Resources.Strings.Warning, CaptivatePrime.Resources.Strings.MenuSwitchWarning, CaptivatePrime.Resources.Strings.Continue, CaptivatePrime.Resources.Strings.Cancel)) == false)
            {
                return;
            }
            ResetCommentView();
            commentType = "Image";
            Intent intent = new Intent(activity, typeof(CameraActivity));
            intent.PutExtra("IsImageCapture", true);
            if ((int)Build.VERSION.SdkInt <= 23 || (int)Build.VERSION.SdkInt > 27)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }
            activity.StartActivity(intent);
        }

        private async void StartVideoActivity(object sender, EventArgs args)
        {
            if (FileAttachmentExists() && (await AndroidUtils.DisplayAlert(CaptivatePrime.Resources.Strings.Warning, CaptivatePrime.Resources.Strings.MenuSwitchWarning, CaptivatePrime.Resources.Strings.Continue, CaptivatePrime.Resources.Strings.Cancel)) == false)
            {
                return;
            }
            ResetCommentView();
            commentType = "Video";
            Intent intent = new Intent(activity, typeof(CameraActivity));
            if ((int)Build.VERSION.SdkInt <= 23 || (int)Build.VERSION.SdkInt > 27)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }
            activity.StartActivity(intent);
        }

        /// <summary>
        /// Raised by the page; picks up media that a capture screen left in the object store. Keys
        /// are checked in the order image, video, audio, and only the first one found is uploaded.
        /// The preview and the remove button appear only when the upload returned a key.
        /// </summary>
        private async void CaptureMedia(object sender, EventArgs args)
        {
            if (Helper.Instance.objectStore.ContainsKey(CAPTURED_IMAGE))
            {
                commentType = "Image";
                Java.IO.File imageFile = Helper.Instance.objectStore[CAPTURED_IMAGE] as Java.IO.File;
                commentImage.SetImageResource(Resource.Drawable.CommentFocusImage);
                uploadedFile = await UploadMediaFile(CAPTURED_IMAGE);
                //If uploadedFile is null or empty, do nothing.
                if (!string.IsNullOrEmpty(uploadedFile))
                {
                    richMediaImage.Visibility = ViewStates.Visible;
                    // The local file is shown downsampled to the preview view's current size,
                    // retried 3 times with 200 ms between tries.
                    ImageService.Instance.LoadFile(imageFile.Path).Retry(3, 200).DownSample(richMediaImage.Width, richMediaImage.Height).Into(richMediaImage);
                    removeMedia.Visibility = ViewStates.Visible;
                }
            }
            else if (Helper.Instance.objectStore.ContainsKey(CAPTURED_VIDEO))
            {
                commentType = "Video";
                commentVideo.SetImageResource(Resource.Drawable.CommentFocusVideo);
                uploadedFile = await UploadMediaFile(CAPTURED_VIDEO);
                //If uploadedFile is null or empty, do nothing.
                if (!string.IsNullOrEmpty(uploadedFile))
                {
                    richMediaVideo.Visibility = ViewStates.Visible;
                    removeMedia.Visibility = ViewStates.Visible;
                }
            }
            else if (Helper.Instance.objectStore.ContainsKey(CAPTURED_AUDIO))
            {
                commentType = "Audio-Captured";
                commentAudio.SetImageResource(Resource.Drawable.CommentFocusAudio);
                uploadedFile = await UploadMediaFile(CAPTURED_AUDIO);
                //If uploadedFile is null or empty, do nothing.
                if (!string.IsNullOrEmpty(uploadedFile))
                {
                    // Audio has no preview of its own and reuses the video icon.
                    richMediaVideo.Visibility = ViewStates.Visible;
                    removeMedia.Visibility = ViewStates.Visible;
                }
            }
        }

        /// <summary>
        /// EnableMenuOptions and DisableMenuOptions bracket each upload, so no new capture or pick
        /// can start while one is running.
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
        /// Switches to the rich-media panel, carries the typed text over and shows the loader. The
        /// share button's prior enabled state is saved so it can be restored when the upload yields
        /// nothing. Returns the upload key, or null when the key is absent from the store, the
        /// upload failed, or the media was removed while the upload ran.
        /// </summary>
        private async Task<string> UploadMediaFile(string key)
        {
            //Display the media upload loader
            textComment.Visibility = ViewStates.Gone;
            richMediaLayout.Visibility = ViewStates.Visible;
            richMediaComment.Text = currentCommentText;
            mediaLoader.Visibility = ViewStates.Visible;
            removeMedia.Visibility = ViewStates.Visible;
            isFileUploadInProgress = true;
            bool commentShareEnabled = commentShare.Enabled;
            commentShare.SetImageResource(Resource.Drawable.CommentDisableButton);
            commentShare.Enabled = false;
            string uploadKey = null;
            // A new default CancellationToken cannot be cancelled; cancelling goes through
            // Helper's upload token source instead.
            CancellationToken token = new CancellationToken();

            //Uploads media to S3
            if (Helper.Instance.objectStore.ContainsKey(key))
            {
                if (key.Equals(ATTACHMENT))
                {
                    attachedFile = Helper.Instance.objectStore[key] as FileData;
                    // commentType is replaced by the type Helper derives from the extension.
                    commentType = Helper.Instance.GetMediaPostType(Path.GetExtension(attachedFile.FileName));
                    using (var stream = attachedFile.GetStream())
                    {
                        //Stream returned by `attachedFile.GetStream()` may not seek, so a fallback stream is opened from the file's URI
                        Stream fallbackStream = null;
                        // The fallback stream comes from the content resolver and is passed
                        // alongside the original. It is closed after the upload, also when the
                        // upload fails.
                        if (stream.CanSeek == false)
                        {
                            fallbackStream = Android.App.Application.Context.ContentResolver.OpenInputStream(Android.Net.Uri.Parse(attachedFile.FilePath));
                        }
                        try
                        {
                            Helper.Instance.RefreshUploadCancellationTokenSource();
                            DisableMenuOptions();
                            // The lambda returns the upload task, so StartNew yields a task of a
                            // task; the double await unwraps it to the key string. LongRunning
                            // asks the scheduler for a dedicated thread.
                            uploadKey = await await Task.Factory.StartNew(() =>
                            {
                                return SignedUpload.Instance.UploadFileToS3(attachedFile.FileName, stream, Helper.Instance.UploadCancellationTokenSource, (bytesSent, totalBytesToSend, progressPercent) =>
                                { }, AndroidUtils.Instance.GetMaxUploadPayloadSize(), fallbackStream);
                            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                            EnableMenuOptions();
                        }
                        finally
                        {
                            fallbackStream?.Close();
                        }
                    }
                }
                else
                {
                    // Captured media is a Java file whose path is resolved by FilePath before
                    // upload; the progress callback does nothing in either branch.
                    mediaFile = Helper.Instance.objectStore[key] as Java.IO.File;
                    commentType = Helper.Instance.GetMediaPostType(Path.GetExtension(mediaFile.Name));
                    DisableMenuOptions();
                    uploadKey = await await Task.Factory.StartNew(() =>
                    {
                        return SignedUpload.Instance.UploadFileToS3(mediaFile.Name, FilePath.ResolvePath(mediaFile.Path), ((bytesSent, totalBytesToSend, progressPercent) => { }), AndroidUtils.Instance.GetMaxUploadPayloadSize());
                    }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    EnableMenuOptions();
                }

                // After the await, the in-progress flag and the loader are cleared before the
                // outcome is decided.
                isFileUploadInProgress = false;
                mediaLoader.Visibility = ViewStates.Gone;
                if (removeMedia.Visibility == ViewStates.Gone) //If removeMedia.Visibility is Gone, this is because RemoveMedia(button) function was called. In that case, the previous state of the share button is restored.
                {
                    commentShare.Enabled = commentShareEnabled;
                    if (commentShareEnabled)
                    {
                        commentShare.SetImageResource(Resource.Drawable.CommentEnableButton);
                    }
                    else
                    {
                        commentShare.SetImageResource(Resource.Drawable.CommentDisableButton);
                    }

                    return null;
                }

                //A null key means the upload failed, e.g. without an internet connection.
                if (uploadKey == null)
                {
                    AndroidUtils.DisplayToast(CaptivatePrime.Resources.Strings.NoInternetConnection);
                    commentShare.Enabled = commentShareEnabled;
                    if (commentShareEnabled) {
                        commentShare.SetImageResource(Resource.Drawable.CommentEnableButton);
                    }
                    else
                    {
                        commentShare.SetImageResource(Resource.Drawable.CommentDisableButton);
                    }
                    return null;
                }
                // On success the button is enabled regardless of its prior state, since an
                // uploaded file alone can be sent.
                commentShare.SetImageResource(Resource.Drawable.CommentEnableButton);
                commentShare.Enabled = true;
                return uploadKey;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Cancelling before the reset matters: the reset hides removeMedia, which is how a pending
        /// UploadMediaFile learns to discard its result.
        /// </summary>
        private void RemoveMedia(object sender, EventArgs args)
        {
            //Attempt to cancel upload before clearing any media related stuff if the current media is in the process of uploading
            if (Helper.Instance.UploadCancellationTokenSource != null)
            {
                Helper.Instance.UploadCancellationTokenSource.Cancel();
            }
            ResetCommentView();
        }

        //Clears any attached media and restores the plain comment view
        private void ResetCommentView()
        {
            // Setting Text raises TextChanged, so OnTextChanged runs here; the share button is
            // then set directly from the restored text. Example: an empty currentCommentText
            // leaves sharing disabled.
            textComment.Text = currentCommentText;
            if (string.IsNullOrEmpty(textComment.Text))
            {
                commentShare.SetImageResource(Resource.Drawable.CommentDisableButton);
                commentShare.Enabled = false;
            }
            else
            {
                commentShare.SetImageResource(Resource.Drawable.CommentEnableButton);
                commentShare.Enabled = true;
            }
            richMediaImage.Visibility = ViewStates.Gone;
            richMediaFile.Visibility = ViewStates.Gone;
            richMediaVideo.Visibility = ViewStates.Gone;
            removeMedia.Visibility = ViewStates.Gone;
            mediaLoader.Visibility = ViewStates.Gone;
            // Clearing uploadedFile and editCommentFile makes SubmitComment treat the next comment
            // as text.
            uploadedFile = null;
            editCommentFile = null;
            isFileUploadInProgress = false;
            isAudioCaptured = false;
            richMediaImage.SetImageDrawable(null);
            textComment.Visibility = ViewStates.Visible;
            richMediaLayout.Visibility = ViewStates.Gone;
            commentImage.SetImageResource(Resource.Drawable.CommentImage);
            commentVideo.SetImageResource(Resource.Drawable.CommentVideo);
            commentAttachment.SetImageResource(Resource.Drawable.CommentAttachment);
            commentAudio.SetImageResource(Resource.Drawable.CommentAudio);

            try
            {
                //Dispose the picked file and delete the captured media.
                attachedFile?.Dispose();
                // Delete removes the captured file from device storage, while the picked file is
                // only disposed.
                mediaFile?.Delete();
                attachedFile = null;
                mediaFile = null;
            }
            catch (Exception ex)
            {

            }

            //Remove media from the object store
            Helper.Instance.RemoveKeyFromStore(CAPTURED_IMAGE);
            Helper.Instance.RemoveKeyFromStore(CAPTURED_VIDEO);
            Helper.Instance.RemoveKeyFromStore(CAPTURED_AUDIO);
            Helper.Instance.RemoveKeyFromStore(ATTACHMENT);
        }

        /// <summary>
        /// Rejects text over 500 characters, then disables sharing while the request runs. Example:
        /// 512 characters produce a toast built from CommentContains, "512" and
        /// PostTextMaxCharLimit, and nothing is sent.
        /// </summary>
        private async void SubmitComment(object sender, EventArgs args)
        {
            if (currentCommentText.Length > 500)
            {
                AndroidUtils.DisplayToast(CaptivatePrime.Resources.Strings.CommentContains + currentCommentText.Length.ToString() + CaptivatePrime.Resources.Strings.PostTextMaxCharLimit);

                return;
            }
            commentShare.Enabled = false;
            commentShare.SetImageResource(Resource.Drawable.CommentDisableButton);

            //If both uploadedFile and editCommentFile are null, this is a text comment
            Dictionary<string, object> commentBody = null;

            // An edited comment that still has its file sends a FILE body with the extra true
            // argument to GeneratePostBodyParams.
            if (editCommentFile != null)
            {
                commentBody = Helper.Instance.GeneratePostBodyParams("FILE", richMediaComment.Text, uploadedFile, "DEFAULT", null, AndroidUtils.COMMENT, editComment?.Id, true);
            }
            else if (uploadedFile != null)
            {
                commentBody = Helper.Instance.GeneratePostBodyParams("FILE", richMediaComment.Text, uploadedFile, "DEFAULT", null, AndroidUtils.COMMENT, editComment?.Id);
            }
            else
            {
                commentType = "Text";
                // Plain text passes textComment.Text twice: once as the text and once in the slot
                // that file comments use for the upload key.
                commentBody = Helper.Instance.GeneratePostBodyParams("TEXT", textComment.Text, textComment.Text, "DEFAULT", null, AndroidUtils.COMMENT, editComment?.Id);
            }
            try
            {
                HttpResponseMessage response = null;
                // editComment decides between creating a comment on the post and patching the
                // existing one; after a patch, the store entry for that comment is removed.
                if (editComment == null)
                {
                    response = await Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.PostComment(viewModel.post.Id, commentBody, Authorize.Instance.getAuthForHeader());
                }
                else
                {
                    response = await Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.PatchComment(editComment.Id, commentBody, Authorize.Instance.getAuthForHeader());
                    Helper.Instance.RemoveKeyFromStore(Helper.Instance.CreateKey(editComment.Id, AndroidUtils.COMMENT));
                }
                try {
                    
                    // A non-success status throws into the inner catch. The inputs are then kept,
                    // and the share button is enabled again.
                    response.EnsureSuccessStatusCode();
                    // Analytics are sent for new comments only; isAudioCaptured restores the audio
                    // label that the upload replaced.
                    if (editComment == null)
                    {
                        if (isAudioCaptured)
                        {
                            commentType = "Audio-Captured";
                        }
                        DependencyService.Get<IPlatformServices>().trackAction1("CommentPosted", new Dictionary<string, string> { { "CommentFormat", "Comment" }, { "CommentType", commentType } });
                    }
                    // The text is cleared, currentCommentText included, before ResetCommentView,
                    // which would otherwise put currentCommentText back into the box.
                    textComment.Text = string.Empty;
                    richMediaComment.Text = string.Empty;
                    currentCommentText = string.Empty;
                    commentShare.SetImageResource(Resource.Drawable.CommentDisableButton);
                    // File comments only show a processing notice; text comments hide the list,
                    // wait for the success toast, then reload comments and post.
                    if (uploadedFile != null)
                    {
                        AndroidUtils.DisplayToast(CaptivatePrime.Resources.Strings.CommentProcessMessage);
                    }
                    else
                    {
                        loader.Visibility = ViewStates.Visible;
                        commentlist.Visibility = ViewStates.Gone;
                        await AndroidUtils.DisplayToastAsync(CaptivatePrime.Resources.Strings.PostSuccessNoCuration);
                        ReloadComments();
                    }
                    ResetCommentView();
                    editComment = null;
                }
                catch (Exception ex)
                {
                    AndroidUtils.DisplayToast(CaptivatePrime.Resources.Strings.InternetTryAgain);
                    commentShare.SetImageResource(Resource.Drawable.CommentEnableButton);
                    commentShare.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // Reached when the request itself throws; the inputs are kept and sharing is
                // enabled again.
                AndroidUtils.DisplayToast(CaptivatePrime.Resources.Strings.InternetTryAgain);
                commentShare.SetImageResource(Resource.Drawable.CommentEnableButton);
                commentShare.Enabled = true;
            }
        }

        /// <summary>
        /// Runs the same two view model commands as pull to refresh, off the UI thread, under
        /// Helper's shared token.
        /// </summary>
        private void ReloadComments()
        {
            Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.GetPostComments), Helper.Instance.TokenSource.Token);
            Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.GetPost), Helper.Instance.TokenSource.Token);
        }

        /// <summary>
        /// Pops the modal page; the returned task is not awaited.
        /// </summary>
        private void CloseModal(object sender, EventArgs args)
        {
            var navigationService = Locator.Current.GetService<INavigationService>();
            navigationService.PopModalAsync();
        }

        /// <summary>
        /// Measures the inflated view to exactly the renderer's size and places it at the origin.
        /// Example: l=0, r=1080, t=0, b=1920 gives exact specs of 1080 by 1920.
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
        /// Handles TextChanged for both boxes and is also called directly at start. The visible box
        /// sets currentCommentText. Sharing is enabled when no upload is running and any of these
        /// is non-empty: the text box with whitespace removed, the rich-media text, an uploaded key
        /// or an edited file. Example: "   " in the text box strips to "", and with nothing else
        /// present sharing is disabled.
        /// </summary>
        public void OnTextChanged(object sender, EventArgs args)
        {
            string text;
            if (textComment.Visibility == ViewStates.Visible)
            {
                text = textComment.Text;
            }
            else
            {
                text = richMediaComment.Text;
            }
            currentCommentText = text;

            if (!string.IsNullOrEmpty(textComment.Text))
            {
                text = System.Text.RegularExpressions.Regex.Replace(textComment.Text, @"\s+", "");
            }

            if (!string.IsNullOrEmpty(text) || !string.IsNullOrEmpty(richMediaComment.Text) || !string.IsNullOrEmpty(uploadedFile) || !string.IsNullOrEmpty(editCommentFile))
            {
                if (!isFileUploadInProgress)
                {
                    commentShare.SetImageResource(Resource.Drawable.CommentEnableButton);
                    commentShare.Enabled = true;
                    return;
                }
            }
            commentShare.SetImageResource(Resource.Drawable.CommentDisableButton);
            commentShare.Enabled = false;
        }

        /// <summary>
        /// Recycler listener callback: the bitmaps in a row are recycled when the list moves that
        /// row to the scrap heap.
        /// </summary>
        public void OnMovedToScrapHeap(View view)
        {
            AndroidUtils.Instance.RecycleBitmaps(view);
        }

        /// <summary>
        /// Reads the outer class's static fields, since it holds no reference to a renderer
        /// instance.
        /// </summary>
        private class CommentsScrollListener : Java.Lang.Object, AbsListView.IOnScrollListener
        {
            private readonly ListView super;

            public new IntPtr Handle => base.Handle;

            public CommentsScrollListener() : base()
            {
            }

            public CommentsScrollListener(Context context) : base()
            {
            }

            public CommentsScrollListener(IntPtr handle, global::Android.Runtime.JniHandleOwnership transfer)
            {

            }

            public CommentsScrollListener(ListView super) : base()
            {
                this.super = super;
            }

            public new void Dispose()
            {
                base.Dispose();
            }

            /// <summary>
            /// Fetches more comments when the last row is on screen, no load is running, this list
            /// size was not fetched before, and the loaded comment count is a non-zero multiple of
            /// ten. Example: 20 comments make 22 rows; reaching row 22 triggers a fetch, and
            /// prevItemCount = 22 blocks repeats. With 15 comments, 15 % 10 is 5, so no fetch
            /// happens.
            /// </summary>
            public void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
            {
                var lastInScreen = firstVisibleItem + visibleItemCount;

                //this block will call the fetch comments service when we scroll down. We are listening for the scroll listener in this block
                if (lastInScreen > 0 && lastInScreen == totalItemCount && ViewPostRenderer.loader.Visibility == ViewStates.Gone && ViewPostRenderer.prevItemCount != totalItemCount && ViewPostRenderer.viewModel.ListItemSource.Count % 10 == 0 && ViewPostRenderer.viewModel.ListItemSource.Count != 0)
                {
                    // Recording the size and showing the loader block repeat requests until
                    // ShowPostComments hides the loader again.
                    ViewPostRenderer.prevItemCount = totalItemCount;
                    ViewPostRenderer.loader.Visibility = ViewStates.Visible;
                    Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(ViewPostRenderer.viewModel.FetchMoreComments), Helper.Instance.TokenSource.Token);
                }
            }

            public void OnScrollStateChanged(AbsListView view, [GeneratedEnum] ScrollState scrollState)
            {

            }
        }
    }
}
