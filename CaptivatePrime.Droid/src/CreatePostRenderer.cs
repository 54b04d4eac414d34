/*
 * Renders the create and edit post page on Android by inflating a native layout over the
 * Xamarin.Forms page, wiring its widgets, and letting the user write text, pick a board, mark a
 * question, build a poll, or attach one picture, video, audio recording or file. Each piece of
 * media is uploaded as soon as it is chosen. The string the upload returns is kept in AWSPostData
 * and later sent as the content of a FILE post, while text, question and poll posts go out as TEXT
 * with a posting type. Camera and recorder results arrive through the page's CaptureMedia event
 * and the helper's shared object store, and board choices arrive through UpdateSelectedBoard
 * reading the view model. Shared fields (selected menu, attachment references, upload result, poll
 * and question flags) feed TogglePublishButton, which most handlers call after changing state.
 * Publishing creates or patches the post, shows a toast chosen from the response, then discards
 * attachments and closes the modal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using CaptivatePrime.Droid;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using CaptivatePrime.ViewModels;
using FFImageLoading;
using FFImageLoading.Transformations;
using FFImageLoading.Views;
using Java.IO;
using Java.Lang;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Splat;
using Xamarin.Auth;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using View = Android.Views.View;
using Button = Android.Widget.Button;
using ProgressBar = Android.Widget.ProgressBar;
using RelativeLayout = Android.Widget.RelativeLayout;
using Path = System.IO.Path;
using TextChangedEventArgs = Android.Text.TextChangedEventArgs;

[assembly: ExportRenderer(typeof(CreatePostPage), typeof(CaptivatePrime.Droid.CreatePostRenderer))]
namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Registered for CreatePostPage by the ExportRenderer attribute above. Everything the user
    /// does on the page reaches this class through handlers attached in OnElementChanged, and all
    /// of them read and write the same instance fields.
    /// </summary>
    public class CreatePostRenderer : PageRenderer
    {
        /// <summary>
        /// Resolved once in the constructor. Navigation and JSON conversion come from the Splat
        /// locator, and platform services come from the Xamarin.Forms DependencyService.
        /// </summary>
        readonly INavigationService _navService;
        readonly IPlatformServices _platformServices;
        readonly IJsonApiConverter _jsonApiConverter;
        View view;
        Activity activity;
        /// <summary>
        /// Decides which rule TogglePublishButton applies (text required for Text, an uploaded file
        /// for the others) and whether PublishButton_Click sends a TEXT or a FILE post.
        /// </summary>
        MenuItems selectedMenu = MenuItems.Text;
        /// <summary>
        /// isQuestion and isPoll are kept mutually exclusive by their menu handlers, and
        /// ToggleMenuOption clears both. They only affect the payload while the Text menu is
        /// selected.
        /// </summary>
        bool isQuestion = false;
        bool isPoll = false;
        Toolbar toolbar;
        ImageView cancelButton;
        static ProgressBar progressBar;
        TextView textView;
        Button publishButton;
        TextView selectedBoard;
        TextView selectedSkills;
        ImageView selectedButton;
        RelativeLayout selectedLayout;
        LinearLayout selectBoardLayout;
        RelativeLayout selectedBoardLayout;
        TextView selectedBoardLabel;
        TextView fileName;
        TextView fileDetails;
        RelativeLayout fileLayout;
        ImageView fileCancel;
        RelativeLayout postLayout;
        ImageViewAsync postImage;
        TextView postTitle;
        TextView postDesciption;
        TextView postProvider;
        RelativeLayout postClickHereLayout;
        TextView postClickHere;
        ImageView postBackgroundImage;
        ImageView menuText;
        ImageView menuImage;
        ImageView menuVideo;
        ImageView menuAudio;
        ImageView menuAttachment;
        ImageView menuQuestion;
        ImageView menuPoll;
        TextView questionLabel;
        TextView searchLabel;
        TextView searchLabelStar;
        RelativeLayout pollLayout;
        LinearLayout pollLayoutLinear;
        TextView pollAdd;
        TextView pollRemove;
        ProgressBar fileUploadProgressBar;
        RelativeLayout fileUploadLayout;
        TextView fileUploadPercent;
        TextView fileUploadLabel;
        TextView uploadCancel;
        RelativeLayout cameraLayout;
        ImageView cameraImage;
        VideoView cameraVideo;
        ImageView cameraControl;
        RelativeLayout cameraMediaLayout;
        TextView cameraClose;
        /// <summary>
        /// True only after a tap has started the video. The three-second hide timer checks it, so a
        /// paused or finished video keeps its play control on screen.
        /// </summary>
        bool cameraControlShouldHide = false;
        /// <summary>
        /// Counts taps on the video area. Each timer remembers the count at its own tap, and only
        /// the timer from the latest tap may hide the control.
        /// </summary>
        int cameraControlTaps = 0;
        /// <summary>
        /// Holds the string returned by the latest successful upload, or null when there is none.
        /// TogglePublishButton treats a non-null value as media present, and PublishButton_Click
        /// sends it as the content of a FILE post.
        /// </summary>
        string AWSPostData;
        /// <summary>
        /// The file picked through the file picker. It is disposed and cleared by
        /// DisposeAttachedObjects.
        /// </summary>
        FileData attachedFile;
        /// <summary>
        /// A captured image, video or audio file on local storage. It is deleted on discard, after
        /// a cancelled upload, and after a successful publish.
        /// </summary>
        Java.IO.File mediaFile;
        /// <summary>
        /// Set to the edited post's resource data. While it is non-null it counts as an attachment
        /// for FileAttachmentExists and TogglePublishButton, until DisposeAttachedObjects clears
        /// it.
        /// </summary>
        string editPostFile;
        /// <summary>
        /// Null means no board is chosen. It is set from the view model's BoardId or from
        /// UpdateSelectedBoard, and it is the board a new post is sent to.
        /// </summary>
        string selectedBoardId;
        Typeface sourceSansPro;
        /// <summary>
        /// Only PopulateSelectedBoard sets this. While it is non-null, OpenSearchBoardPage does
        /// nothing, so a board passed in by the view model cannot be swapped from this page.
        /// </summary>
        Board board;
        Post post;
        /// <summary>
        /// Static, so it is shared by every instance of this renderer. It holds the view model
        /// assigned by the most recent OnElementChanged.
        /// </summary>
        static CreatePostViewModel viewModel;
        bool isTextBoxFocused;
        /// <summary>
        /// Label sent as the PostType attribute of the PostCreated tracking action. Several
        /// handlers and the path and byte upload overloads overwrite it, and the last value written
        /// before publishing is the one tracked.
        /// </summary>
        string posttype = "Text";

        /// <summary>
        /// Looks up the services and loads the regular Source Sans Pro typeface from the app
        /// assets. TextView_TextChanged reuses that typeface in its normal and italic styles.
        /// </summary>
        public CreatePostRenderer(Android.Content.Context context) : base(context)
        {
            _navService = Locator.CurrentMutable.GetService<INavigationService>();
            _platformServices = DependencyService.Get<IPlatformServices>();
            _jsonApiConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();
            sourceSansPro = Typeface.CreateFromAsset(Context.Assets, "SourceSansPro-Regular.ttf");
        }

        /// <summary>
        /// Builds the native UI once the Forms page is attached. It also subscribes to the page's
        /// events and fills the form from the view model for a new post or an edit.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);

            // Runs setup only for the first attach of a live element. A replaced or detached
            // element leaves the existing views alone.
            if (e.OldElement != null || Element == null)
            {
                return;
            }

            try
            {
                activity = Context as Activity;
                // Inflated with attachToRoot set to false and then added explicitly. OnLayout
                // sizes this single child to the renderer's full bounds.
                view = activity.LayoutInflater.Inflate(Resource.Layout.createpost, this, false);
                this.AddView(view);
                
                toolbar = view.FindViewById<Toolbar>(Resource.Id.createPostToolbar);
                textView = view.FindViewById<TextView>(Resource.Id.addTextView);
                selectedLayout = view.FindViewById<RelativeLayout>(Resource.Id.searchedBoardsLayout);
                selectBoardLayout = view.FindViewById<LinearLayout>(Resource.Id.selectBoardLayout);
                selectedBoardLayout = view.FindViewById<RelativeLayout>(Resource.Id.postingToLayout);
                selectedBoardLabel = view.FindViewById<TextView>(Resource.Id.postinToLabel);
                selectedBoard = view.FindViewById<TextView>(Resource.Id.postingToBoard);
                selectedSkills = view.FindViewById<TextView>(Resource.Id.skills);
                selectedButton = view.FindViewById<ImageView>(Resource.Id.deletesearch);
                postLayout = view.FindViewById<RelativeLayout>(Resource.Id.postingUrl);
                postImage = view.FindViewById<ImageViewAsync>(Resource.Id.postImage);
                postTitle = view.FindViewById<TextView>(Resource.Id.postTitle);
                postDesciption = view.FindViewById<TextView>(Resource.Id.postDescription);
                postProvider = view.FindViewById<TextView>(Resource.Id.postProvider);
                postClickHereLayout = view.FindViewById<RelativeLayout>(Resource.Id.clickHereLayout);
                postClickHere = view.FindViewById<TextView>(Resource.Id.clickHere);
                postClickHere.Click += PostUrlClicked;
                postBackgroundImage = view.FindViewById<ImageView>(Resource.Id.postBackgroundImage);
                cancelButton = view.FindViewById<ImageView>(Resource.Id.createPostBack);
                publishButton = view.FindViewById<Button>(Resource.Id.post);
                questionLabel = view.FindViewById<TextView>(Resource.Id.questionLabel);
                searchLabel = view.FindViewById<TextView>(Resource.Id.searchlabel);
                searchLabelStar = view.FindViewById<TextView>(Resource.Id.searchlabelstar);

                selectedButton.Click += SelectedButton_Click;
                cancelButton.Click += CancelButton_Click;
                publishButton.Click += PublishButton_Click;
                selectedLayout.Click += OpenSearchBoardPage;
                selectBoardLayout.Click += OpenSearchBoardPage;
                textView.TextChanged += TextView_TextChanged;
                textView.FocusChange += OnFocusChanged;
                
                menuText = view.FindViewById<ImageView>(Resource.Id.createPostMenuText);
                menuImage = view.FindViewById<ImageView>(Resource.Id.createPostMenuImage);
                menuVideo = view.FindViewById<ImageView>(Resource.Id.createPostMenuVideo);
                menuAudio = view.FindViewById<ImageView>(Resource.Id.createPostMenuAudio);
                menuAttachment = view.FindViewById<ImageView>(Resource.Id.createPostMenuAttachment);
                menuQuestion = view.FindViewById<ImageView>(Resource.Id.menuQuestion);
                menuPoll = view.FindViewById<ImageView>(Resource.Id.pollcreatepostbuttonMenu);

                menuText.Click += MenuText_Click;
                menuImage.Click += MenuImage_Click;
                menuVideo.Click += MenuVideo_Click;
                menuAudio.Click += MenuAudio_Click;
                menuAttachment.Click += MenuAttachment_Click;
                menuQuestion.Click += MenuQuestion_Click;
                menuPoll.Click += MenuPoll_Click;

                pollLayoutLinear = view.FindViewById<LinearLayout>(Resource.Id.pollOptionsContainer);
                pollLayout = view.FindViewById<RelativeLayout>(Resource.Id.pollLayout);
                pollAdd = view.FindViewById<TextView>(Resource.Id.addPolloption);
                pollRemove = view.FindViewById<TextView>(Resource.Id.removePoll);

                pollAdd.Click += PollAdd_Click;
                pollRemove.Click += PollRemove_Click;

                fileLayout = view.FindViewById<RelativeLayout>(Resource.Id.fileLayout);
                fileName = view.FindViewById<TextView>(Resource.Id.fileName);
                fileDetails = view.FindViewById<TextView>(Resource.Id.fileDetails);
                fileCancel = view.FindViewById<ImageView>(Resource.Id.fileCancel);

                fileCancel.Click += FileCancel_Click;

                cameraLayout = view.FindViewById<RelativeLayout>(Resource.Id.cameraLayout);
                cameraImage = view.FindViewById<ImageView>(Resource.Id.cameraImage);
                cameraVideo = view.FindViewById<VideoView>(Resource.Id.cameraVideo);
                cameraClose = view.FindViewById<TextView>(Resource.Id.cameraClose);
                cameraControl = view.FindViewById<ImageView>(Resource.Id.cameraControl);
                cameraMediaLayout = view.FindViewById<RelativeLayout>(Resource.Id.cameraMediaLayout);

                cameraMediaLayout.Click += CameraMediaLayout_Click;
                cameraClose.Click += CameraClose_Click;

                fileUploadProgressBar = view.FindViewById<ProgressBar>(Resource.Id.fileUploadProgressBar);
                fileUploadLayout = view.FindViewById<RelativeLayout>(Resource.Id.fileUploadLayout);
                fileUploadPercent = view.FindViewById<TextView>(Resource.Id.fileUploadPercent);
                fileUploadLabel = view.FindViewById<TextView>(Resource.Id.fileUploadingLabel);
                uploadCancel = view.FindViewById<TextView>(Resource.Id.uploadCancel);

                uploadCancel.Click += UploadCancelClick;

                (Element as CreatePostPage).CaptureMedia += UpdateCapturedMediaFile;
                (Element as CreatePostPage).UpdateSelectedBoard += UpdateSelectedBoard;
                // The CaptureMedia and UpdateSelectedBoard subscriptions just above are the only
                // way camera or recorder results and board picks reach this renderer. The view
                // model supplies the preset board id and, when editing, the post.
                viewModel = (Element as CreatePostPage).ViewModel;

                if (viewModel != null)
                {
                    selectedBoardId = viewModel.BoardId;
                    if (selectedBoardId != null)
                    {
                        // Started without awaiting, so setup continues while the board loads. The
                        // board name and skills appear once the fetch completes.
                        PopulateSelectedBoard();
                        selectBoardLayout.Visibility = ViewStates.Gone;
                    }
                    // Evaluated before the post is read. For an edit, PolupatePostForEditing runs
                    // TogglePublishButton again at its end, once post and any file are known.
                    TogglePublishButton();

                    post = viewModel.Post;
                    if (post != null)
                    {
                        // An edited post keeps its board, so both the board label and the board
                        // picker are hidden.
                        searchLabel.Visibility = ViewStates.Gone;
                        searchLabelStar.Visibility = ViewStates.Gone;
                        selectBoardLayout.Visibility = ViewStates.Gone;
                        PolupatePostForEditing();
                    }

                    // A new post, or an edit of a non-poll post, gets two empty option rows, so
                    // turning a poll on starts at the two-option minimum. Poll edits skip this
                    // because PolupatePostForEditing has already added the saved options.
                    if (post == null || (post != null && post.PostingType != "POLL"))
                    {
                        AddPollOption(string.Empty);
                        AddPollOption(string.Empty);
                    }
                }

                // Called after post is known, so the toolbar title and button text choose between
                // create and edit wording.
                SetLocalizationStrings();

                // Not awaited. The name and avatar fill in whenever the user data arrives.
                LoadUserData();
            }
            catch (System.Exception ex)
            {
                // Any failure while building the form shows the network error toast and closes the
                // modal page.
                System.Diagnostics.Debug.WriteLine(ex);
                AndroidUtils.DisplayToast(Strings.NetworkError);
                _navService.PopModalAsync();

            }
        }

        /// <summary>
        /// Forces the inflated view to exactly the renderer's size and places it at the origin.
        /// Before OnElementChanged inflates it, view is null and only the base layout runs.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            if (view == null)
            {
                return;
            }
            // For example, bounds l=0 and r=1080 give a width spec of exactly 1080. The height is
            // derived from t and b the same way.
            var msw = MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            var msh = MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);

            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);
        }

        /// <summary>
        /// When the text box gains focus, it asks for focus again 200 ms later. The timer callback
        /// returns false, so it fires once per focus change.
        /// </summary>
        private void OnFocusChanged(object sender, View.FocusChangeEventArgs e)
        {
            if (textView.HasFocus)
            {
                Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                textView.RequestFocus();
                return false;
            });
            }
        }

        /// <summary>
        /// Loads the preset board through the data store under the key "board_" plus its id. It
        /// fills the board name and skills, or leaves the page when the board cannot be loaded.
        /// </summary>
        private async Task PopulateSelectedBoard()
        {
            // Partial binds the board id and the shared cancellation token to
            // FetchFunctions.GetBoard, so the data store receives a fetch delegate it can run on
            // its own.
            board = await DataStore.Instance.GetObjectAndUpdate<Board>(
                "board_" + selectedBoardId,
                FuncExtensions.Partial<string, CancellationToken, Task<HttpResponseMessage>>(
                    FetchFunctions.GetBoard, selectedBoardId, Helper.Instance.TokenSource.Token),
                false, false);

            // A null board means neither the cache nor the fetch produced one. The user sees the
            // network error toast and ExitCreatePost discards attachments and closes the page.
            if (board == null)
            {
                AndroidUtils.DisplayToast(Strings.NetworkError);
                ExitCreatePost();
                return;
            }

            // Returns without touching the UI if any of these views is missing.
            if (selectedBoard == null || selectedSkills == null ||
               selectedButton == null || selectedBoardLayout == null)
            {
                return;
            }

            selectedBoard.Text = board.Name;
            selectedSkills.Text = Helper.Instance.PopulateSkills(board.Skills);
            selectedButton.Visibility = ViewStates.Gone;
            selectedBoardLayout.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Fills the form from the post being edited. A post without a resource restores its URL
        /// preview, poll or question mode; a post with a resource is shown as an attached file in
        /// the Attachment menu.
        /// </summary>
        private void PolupatePostForEditing()
        {
            if (!string.IsNullOrEmpty(post.Text))
            {
                textView.Text = post.Text;
                textView.SetTypeface(sourceSansPro, TypefaceStyle.Normal);
            }

            if (post.Resource == null)
            {
                if (!IsOffline())
                {
                    // DetectFirstPostUrl returns the first URL found in the text, or an empty
                    // string. Only a non-empty result opens the link preview.
                    string urlCoords = _platformServices.DetectFirstPostUrl(textView.Text);
                    if (!string.IsNullOrEmpty(urlCoords))
                    {
                        // Started without awaiting. The preview card is made visible at once and
                        // filled in when the link data arrives.
                        DisplayPostUrl(urlCoords);
                        postLayout.Visibility = ViewStates.Visible;
                    }
                }

                if (post.PostingType == "POLL")
                {
                    isPoll = true;
                    pollLayout.Visibility = ViewStates.Visible;
                    menuPoll.SetImageResource(Resource.Drawable._1poll_hover);

                    var pollOptions = JsonConvert.DeserializeObject<List<PollOptions>>(post.OtherData);

                    foreach (var option in pollOptions)
                    {
                        AddPollOption(option.Text);
                    }
                }

                else if (post.PostingType == "QUESTION")
                {
                    isQuestion = true;
                    menuQuestion.SetImageResource(Resource.Drawable._1question_hover);
                }
            }
            else
            {
                // Keeps the existing resource so the edit counts as having media even though
                // nothing new is uploaded.
                editPostFile = post.Resource.Data;
                // The file name is cut from SourceUrl between the last '/' and the last '?'. For
                // example, ".../abc/report.pdf?x=1" gives "report.pdf". Without a '?' after the
                // last '/', the name runs to the end of the URL.
                int firstIndexOfSlash = post.Resource.SourceUrl.LastIndexOf('/');
                int secondIndexOfSlash = post.Resource.SourceUrl.LastIndexOf('?');
                if (secondIndexOfSlash <= firstIndexOfSlash)
                {
                    secondIndexOfSlash = post.Resource.SourceUrl.Length;
                }
                // If the URL has no '/', LastIndexOf returns -1 and the name starts at index 0.
                var filename = post.Resource.SourceUrl.Substring(firstIndexOfSlash + 1,
                    secondIndexOfSlash - firstIndexOfSlash - 1);
                fileName.Text = filename;
                // Shows the resource content type followed by " FILE".
                fileDetails.Text = post.Resource.ContentType + " FILE";
                fileLayout.Visibility = ViewStates.Visible;
                // Selecting Attachment also resets the poll and question flags and makes
                // PublishButton_Click send a FILE post.
                ToggleMenuOption(MenuItems.Attachment);
            }

            TogglePublishButton();
        }

        /// <summary>
        /// Shows the signed-in user's name and round avatar. The user info is read through the data
        /// store under the key user id plus "_user".
        /// </summary>
        private async Task LoadUserData()
        {
            var userInfo = await DataStore.Instance.GetObjectAndUpdate<UserInfo>(
                Authorize.Instance.getUserID() + "_user",
                FetchFunctions.GetUserInfo, true, true);

            // A null userInfo leaves the name empty instead of throwing.
            view.FindViewById<TextView>(Resource.Id.createPostFullName).Text = userInfo?.Name ?? "";
            var pic = view.FindViewById<ImageViewAsync>(Resource.Id.createPostProfilePic);
            // The ?? true sends null user info and a null avatar URL to the built-in "user" image,
            // as well as any URL containing ".svg". For example, a null AvatarUrl or ".../me.svg"
            // loads the bundled picture, while ".../me.png" loads from the web.
            if (userInfo?.AvatarUrl?.Contains(".svg") ?? true)
            {
                // Each load is retried up to 3 times with a 200 ms delay, downsampled to 100 by
                // 100, and cropped to a circle before display.
                ImageService.Instance.LoadCompiledResource("user")
                .Retry(3, 200)
                .DownSample(100, 100)
                .Transform(new CircleTransformation())
                .Into(pic);
            }
            else
            {
                ImageService.Instance.LoadUrl(userInfo.AvatarUrl)
                .Retry(3, 200)
                .DownSample(100, 100)
                .Transform(new CircleTransformation())
                .Into(pic);
            }

        }

        /// <summary>
        /// Sets every visible label from the localized Strings, choosing create or edit wording for
        /// the toolbar and publish button by whether a post is being edited.
        /// </summary>
        void SetLocalizationStrings()
        {
            if (post == null)
            {
                toolbar.Title = Strings.CreateNewPostTitle;
                publishButton.Text = Strings.Post;
            }
            else
            {
                toolbar.Title = Strings.EditPostTitle;
                publishButton.Text = Strings.SavePost;
            }

            searchLabel.Text = Strings.PostingBoard;
            textView.Hint = Strings.PostTextPlaceholderUrl;
            questionLabel.Text = Strings.MarkQuestionMessage;
            pollAdd.Text = Strings.PollAddOption;
            pollRemove.Text = Strings.RemovePoll;
            fileUploadLabel.Text = Strings.UploadingFile;
            cameraClose.Text = Strings.RemoveMedia;
            selectedBoardLabel.Text = Strings.SelectBoard;
            uploadCancel.Text = Strings.Cancel;
        }

        /// <summary>
        /// Wired to both the board search row and the select-board row. It opens the board search
        /// page with the shared view model; when the page raises UpdateSelectedBoard, the handler
        /// reads viewModel.SelectedBoard.
        /// </summary>
        void OpenSearchBoardPage(object sender, EventArgs e)
        {
            if (board == null)
            {
                _navService.PushModalAsync(new SearchBoardViewModel(viewModel, null));
            }
        }


        /// <summary>
        /// Taps only act while the video view is visible; taps on a captured image do nothing. Each
        /// tap shows the control and toggles between pause and play.
        /// </summary>
        private void CameraMediaLayout_Click(object sender, EventArgs e)
        {
            if (cameraVideo.Visibility == ViewStates.Visible)
            {
                cameraControl.Visibility = ViewStates.Visible;
                if (cameraVideo.IsPlaying)
                {
                    cameraVideo.Pause();
                    cameraControl.SetImageResource(Resource.Drawable.play);
                    this.cameraControlShouldHide = false;
                }
                else
                {
                    cameraVideo.Start();
                    cameraControl.SetImageResource(Resource.Drawable.pause);
                    this.cameraControlShouldHide = true;
                }

                // After 3 seconds the play/pause control is hidden, but only if the video was
                // started and not paused again in the meantime, and only by the latest tap's timer.
                int tap = ++cameraControlTaps;
                Device.StartTimer(TimeSpan.FromSeconds(3), () =>
                {
                    if (cameraControlShouldHide && tap == cameraControlTaps)
                    {
                        cameraControl.Visibility = ViewStates.Gone;
                    }
                    return false;
                });

                // The handler is detached before it is attached, so repeated taps keep a single
                // Completion handler on the video view.
                cameraVideo.Completion -= CameraVideo_Completion;
                cameraVideo.Completion += CameraVideo_Completion;
            }
        }

        /// <summary>
        /// When playback ends, the play icon returns and the control stays visible, because
        /// cameraControlShouldHide becomes false before any pending timer runs.
        /// </summary>
        private void CameraVideo_Completion(object sender, EventArgs e)
        {
            cameraControl.Visibility = ViewStates.Visible;
            cameraControl.SetImageResource(Resource.Drawable.play);
            this.cameraControlShouldHide = false;
            posttype = "Video";
        }

        /// <summary>
        /// Signals the shared upload token only if it exists and is not already cancelled, then
        /// drops the attachment and re-evaluates the publish button.
        /// </summary>
        private void UploadCancelClick(object sender, EventArgs e)
        {
            if (Helper.Instance.UploadCancellationTokenSource != null && !(Helper.Instance.UploadCancellationTokenSource.IsCancellationRequested))
            {
                Helper.Instance.UploadCancellationTokenSource.Cancel();
            }

            DisposeAttachedObjects();
            TogglePublishButton();
        }

        /// <summary>
        /// Removes the captured image or video, deletes its file and returns to the Text menu.
        /// </summary>
        private void CameraClose_Click(object sender, EventArgs e)
        {
            DisposeAttachedObjects();
            TogglePublishButton();
        }

        /// <summary>
        /// Removes the attached or edited file and returns to the Text menu.
        /// </summary>
        private void FileCancel_Click(object sender, EventArgs e)
        {
            DisposeAttachedObjects();
            TogglePublishButton();
        }

        /// <summary>
        /// Hides the poll and clears the flag but keeps the option rows, so turning the poll back
        /// on shows the same rows.
        /// </summary>
        private void PollRemove_Click(object sender, EventArgs e)
        {
            pollLayout.Visibility = ViewStates.Gone;
            isPoll = false;
            menuPoll.SetImageResource(Resource.Drawable._1poll);
        }

        private void PollAdd_Click(object sender, EventArgs e)
        {
            posttype = "Poll";
            AddPollOption(string.Empty);
        }

        /// <summary>
        /// Inflates one option row with no parent and appends it to the options container. The
        /// row's cancel image removes that same row through the closure, so a user can bring the
        /// count below two, which CheckMinimumPollOptions rejects at publish time.
        /// </summary>
        private void AddPollOption(string option)
        {
            var pollView = LayoutInflater.From(Context).Inflate(Resource.Layout.polllayoutcreatepost, null);

            var pollCancel = pollView.FindViewById<ImageView>(Resource.Id.removePollOption);
            pollCancel.Click += (a, b) =>
            {
                pollLayoutLinear.RemoveView(pollView);
            };

            var pollOption = pollView.FindViewById<TextView>(Resource.Id.pollOption);
            pollOption.Text = option;
            pollOption.Hint = Strings.PollOptionPlaceholder;

            pollLayoutLinear.AddView(pollView);
        }

        /// <summary>
        /// Inverse of the platform network check: true when no connection is reported.
        /// </summary>
        private bool IsOffline()
        {
            if (_platformServices.CheckNetworkConnection())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True if any of the three attachment sources is present: a picked file, a captured file,
        /// or the edited post's resource.
        /// </summary>
        private bool FileAttachmentExists()
        {
            if (attachedFile != null || mediaFile != null || editPostFile != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Switching to Text discards any attachment only after the user confirms. It then rebuilds
        /// the link preview from the current text when online.
        /// </summary>
        private async void MenuText_Click(object sender, EventArgs e)
        {
            if (FileAttachmentExists())
            {
                // Declining the warning keeps the attachment and the current menu unchanged.
                if (!await AndroidUtils.DisplayAlert(Strings.Warning, Strings.MenuSwitchWarning, Strings.Continue, Strings.Cancel))
                {
                    return;
                }
                DisposeAttachedObjects();
            }

            ToggleMenuOption(MenuItems.Text);
            if (!IsOffline())
            {
                string urlCoords = _platformServices.DetectFirstPostUrl(textView.Text);
                if (!string.IsNullOrEmpty(urlCoords))
                {
                    postLayout.Visibility = ViewStates.Visible;
                    await DisplayPostUrl(urlCoords);
                }
            }
        }

        /// <summary>
        /// Starts a photo capture. The network is checked before the discard warning, so when
        /// offline nothing is discarded and the menu stays as it was.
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
                if (!await AndroidUtils.DisplayAlert(Strings.Warning, Strings.MenuSwitchWarning, Strings.Continue, Strings.Cancel))
                {
                    return;
                }
                DisposeAttachedObjects();
            }

            // The menu is switched before the camera opens. The result comes back later through
            // the page's CaptureMedia event, handled by UpdateCapturedMediaFile, which falls back
            // to Text when nothing is stored.
            ToggleMenuOption(MenuItems.Image);

            var intent = new Intent(activity, typeof(CameraActivity));
            // Passes true for a photo; MenuVideo_Click sends the same extra as false.
            intent.PutExtra("IsImageCapture", true);
            // BuildVersionCodes.M is API 23 and OMr1 is API 27, so the NewTask flag is set on API
            // 23 and below and on 28 and above, and not on API 24 to 27.
            if (Build.VERSION.SdkInt <= BuildVersionCodes.M || Build.VERSION.SdkInt > BuildVersionCodes.OMr1)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }
            activity.StartActivity(intent);
        }

        /// <summary>
        /// Same flow as MenuImage_Click, but asks the camera activity for a video.
        /// </summary>
        private async void MenuVideo_Click(object sender, EventArgs e)
        {
            if (IsOffline())
            {
                AndroidUtils.DisplayToast(Strings.InternetTryAgain);
                return;
            }

            if (FileAttachmentExists())
            {
                if (!await AndroidUtils.DisplayAlert(Strings.Warning, Strings.MenuSwitchWarning, Strings.Continue, Strings.Cancel))
                {
                    return;
                }
                DisposeAttachedObjects();
            }

            ToggleMenuOption(MenuItems.Video);

            var intent = new Intent(activity, typeof(CameraActivity));
            intent.PutExtra("IsImageCapture", false);
            if (Build.VERSION.SdkInt <= BuildVersionCodes.M || Build.VERSION.SdkInt > BuildVersionCodes.OMr1)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }
            activity.StartActivity(intent);
        }

        /// <summary>
        /// Same flow for an audio recording, launched through RecorderActivity. The result arrives
        /// through the CAPTURED_AUDIO branch of UpdateCapturedMediaFile.
        /// </summary>
        private async void MenuAudio_Click(object sender, EventArgs e)
        {
            if (IsOffline())
            {
                AndroidUtils.DisplayToast(Strings.InternetTryAgain);
                return;
            }

            if (FileAttachmentExists())
            {
                if (!await AndroidUtils.DisplayAlert(Strings.Warning, Strings.MenuSwitchWarning, Strings.Continue, Strings.Cancel))
                {
                    return;
                }
                DisposeAttachedObjects();
            }

            ToggleMenuOption(MenuItems.Audio);
            posttype = "Audio-Captured";

            var intent = new Intent(activity, typeof(RecorderActivity));
            if (Build.VERSION.SdkInt <= BuildVersionCodes.M || Build.VERSION.SdkInt > BuildVersionCodes.OMr1)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }
            activity.StartActivity(intent);
        }

        /// <summary>
        /// Lets the user pick a document, checks its extension, uploads it immediately with
        /// progress shown, and on success shows the file card and enables publishing. Every failure
        /// path returns the form to the Text menu.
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
                if (!await AndroidUtils.DisplayAlert(Strings.Warning, Strings.MenuSwitchWarning, Strings.Continue, Strings.Cancel))
                {
                    return;
                }
                DisposeAttachedObjects();
            }

            ToggleMenuOption(MenuItems.Attachment);
            posttype = "Document";

            try
            {
                // The picker returns null when the user backs out, which restores the Text menu
                // without an error.
                attachedFile = await CrossFilePicker.Current.PickFile();

                if (attachedFile == null)
                {
                    ToggleMenuOption(MenuItems.Text);
                    return;
                }
                // Files whose extension IsMediaSupported rejects are refused with a toast and
                // cleared before any upload.
                if (!Helper.Instance.IsMediaSupported(Path.GetExtension(attachedFile.FileName)))
                {
                    AndroidUtils.DisplayToast(Strings.FileNotSupported);
                    ToggleMenuOption(MenuItems.Text);
                    DisposeAttachedObjects();
                    return;
                }

                fileUploadPercent.Text = "0%";
                fileUploadProgressBar.Progress = 0;
                fileUploadLayout.Visibility = ViewStates.Visible;

                using (var stream = attachedFile.GetStream())
                {
                    Stream fallbackStream = null;
                    fileName.Text = attachedFile.FileName;
                    var extension = Path.GetExtension(attachedFile.FileName);
                    // The extension keeps its dot, so "report.pdf" shows ".PDF", and with a
                    // seekable stream ".PDF FILE / " followed by the readable size.
                    fileDetails.Text = extension.ToUpper();

                    if (stream.CanSeek)
                    {
                        string bytesReadable = Helper.Instance.GetBytesReadable(stream.Length);
                        fileDetails.Text = extension.ToUpper() + " FILE / " + bytesReadable;
                    }
                    else
                    {
                        // try alternative method if stream from xamarin plugin cannot determine length
                        fallbackStream = Android.App.Application.Context.ContentResolver.OpenInputStream(Android.Net.Uri.Parse(attachedFile.FilePath));
                    }

                    // Both streams go to the stream upload overload; the fallback is non-null only
                    // when the picker stream could not seek.
                    AWSPostData = await UploadFileToS3(attachedFile.FileName, stream, fallbackStream);

                    // The fallback stream is closed here after the upload, while the picker stream
                    // is closed by the using block.
                    if (fallbackStream != null)
                    {
                        fallbackStream.Close();
                    }

                    // A null result means the upload failed or was cancelled. A cancelled token
                    // shows no toast and deletes any captured file; a live token or no token shows
                    // the network error. Either way the panel is hidden and the attachment
                    // cleared.
                    if (AWSPostData == null)
                    {
                        if (Helper.Instance.UploadCancellationTokenSource != null)
                        {
                            if (!(Helper.Instance.UploadCancellationTokenSource.IsCancellationRequested))
                            {
                                AndroidUtils.DisplayToast(Strings.NetworkError);
                            }
                            else
                            {
                                if (mediaFile != null)
                                {
                                    mediaFile.Delete();
                                    mediaFile = null;
                                }
                            }
                        }
                        else
                        {
                            AndroidUtils.DisplayToast(Strings.NetworkError);
                        }
                        fileUploadLayout.Visibility = ViewStates.Gone;
                        ToggleMenuOption(MenuItems.Text);
                        DisposeAttachedObjects();
                        return;
                    }

                    fileUploadLayout.Visibility = ViewStates.Gone;
                    fileLayout.Visibility = ViewStates.Visible;
                    TogglePublishButton();
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
                fileUploadLayout.Visibility = ViewStates.Gone;
                AndroidUtils.DisplayToast(Strings.NetworkError);
                DisposeAttachedObjects();
            }
        }

        /// <summary>
        /// Handles the page's CaptureMedia event. It checks the shared object store for a captured
        /// image, then video, then audio, and handles only the first key found. Each branch uploads
        /// the file by path, shows it on success, and removes its store key on both success and
        /// failure.
        /// </summary>
        public async void UpdateCapturedMediaFile(object sender, EventArgs args)
        {
            if (Helper.Instance.objectStore.ContainsKey(AndroidUtils.CAPTURED_IMAGE))
            {
                Java.IO.File file = (Java.IO.File)Helper.Instance.objectStore[AndroidUtils.CAPTURED_IMAGE];
                mediaFile = file;
                AWSPostData = await UploadFileToS3(file.Name, file.Path);
                
                if (AWSPostData == null)
                {
                    if (Helper.Instance.UploadCancellationTokenSource != null)
                    {
                        if (!(Helper.Instance.UploadCancellationTokenSource.IsCancellationRequested))
                        {
                            AndroidUtils.DisplayToast(Strings.NetworkError);
                        }
                        else
                        {
                            if (mediaFile != null)
                            {
                                mediaFile.Delete();
                                mediaFile = null;
                            }
                        }
                    }
                    else
                    {
                        AndroidUtils.DisplayToast(Strings.NetworkError);
                    }
                    // The key is removed on failure too, so a later CaptureMedia event does not
                    // find this file again.
                    Helper.Instance.RemoveKeyFromStore(AndroidUtils.CAPTURED_IMAGE);
                    ToggleMenuOption(MenuItems.Text);
                    return;
                }

                cameraLayout.Visibility = ViewStates.Visible;
                cameraImage.Visibility = ViewStates.Visible;
                cameraVideo.Visibility = ViewStates.Gone;
                cameraControl.Visibility = ViewStates.Gone;
                
                // The preview loads from a file URI on the captured file, not from the uploaded
                // copy.
                cameraImage.SetImageURI(Android.Net.Uri.FromFile(file));
                posttype = "Image";
                Helper.Instance.RemoveKeyFromStore(AndroidUtils.CAPTURED_IMAGE);
            }
            else if (Helper.Instance.objectStore.ContainsKey(AndroidUtils.CAPTURED_VIDEO))
            {
                Java.IO.File file = (Java.IO.File)Helper.Instance.objectStore[AndroidUtils.CAPTURED_VIDEO];
                mediaFile = file;
                AWSPostData = await UploadFileToS3(file.Name, file.Path);

                if (AWSPostData == null)
                {
                    if (Helper.Instance.UploadCancellationTokenSource != null)
                    {
                        if (!(Helper.Instance.UploadCancellationTokenSource.IsCancellationRequested))
                        {
                            AndroidUtils.DisplayToast(Strings.NetworkError);
                        }
                        else
                        {
                            if (mediaFile != null)
                            {
                                mediaFile.Delete();
                                mediaFile = null;
                            }
                        }
                    }
                    else
                    {
                        AndroidUtils.DisplayToast(Strings.NetworkError);
                    }
                    Helper.Instance.RemoveKeyFromStore(AndroidUtils.CAPTURED_VIDEO);
                    ToggleMenuOption(MenuItems.Text);
                    return;
                }

                cameraLayout.Visibility = ViewStates.Visible;
                cameraVideo.Visibility = ViewStates.Visible;
                cameraControl.Visibility = ViewStates.Visible;
                cameraImage.Visibility = ViewStates.Gone;

                Android.Net.Uri uri = Android.Net.Uri.Parse(file.Path);
                cameraVideo.SetVideoURI(uri);
                // Positions the video at 50 ms. Playback starts only when the user taps the media
                // area.
                cameraVideo.SeekTo(50);
                posttype = "Video";
                Helper.Instance.RemoveKeyFromStore(AndroidUtils.CAPTURED_VIDEO);
            }
            else if (Helper.Instance.objectStore.ContainsKey(AndroidUtils.CAPTURED_AUDIO))
            {
                Java.IO.File file = (Java.IO.File)Helper.Instance.objectStore[AndroidUtils.CAPTURED_AUDIO];
                mediaFile = file;
                AWSPostData = await UploadFileToS3("Audio Recording.mp3", file.Path);

                if (AWSPostData == null)
                {
                    if (Helper.Instance.UploadCancellationTokenSource != null)
                    {
                        if (!(Helper.Instance.UploadCancellationTokenSource.IsCancellationRequested))
                        {
                            AndroidUtils.DisplayToast(Strings.NetworkError);
                        }
                        else
                        {
                            if (mediaFile != null)
                            {
                                mediaFile.Delete();
                                mediaFile = null;
                            }
                        }
                    }
                    else
                    {
                        AndroidUtils.DisplayToast(Strings.NetworkError);
                    }
                    Helper.Instance.RemoveKeyFromStore(AndroidUtils.CAPTURED_AUDIO);
                    ToggleMenuOption(MenuItems.Text);
                    fileUploadLayout.Visibility = ViewStates.Gone;
                    return;
                }

                fileName.Text = Strings.AudioRecording + ".mp3";

                // Reads the whole recording into memory only to count its bytes for the size
                // label.
                byte[] byteCount = System.IO.File.ReadAllBytes(file.Path);
                string bytesReadable = Helper.Instance.GetBytesReadable(byteCount.Length);
                fileDetails.Text = ".MP3 FILE / " + bytesReadable;

                fileLayout.Visibility = ViewStates.Visible;
                posttype = "Audio-Captured";
                Helper.Instance.RemoveKeyFromStore(AndroidUtils.CAPTURED_AUDIO);
            }
            else
            {
                // No captured key in the store means nothing was recorded, so the form goes back
                // to Text.
                ToggleMenuOption(MenuItems.Text);
            }

            // Reached after a successful capture and in the no-capture branch; every upload
            // failure returns earlier.
            TogglePublishButton();
        }

        /// <summary>
        /// Resets every menu icon, the poll and question state and the link preview, then
        /// highlights the chosen menu. The poll and question buttons are shown only for Text. Poll
        /// rows stay in the container, but isPoll becomes false, so they are not sent unless the
        /// poll is turned on again.
        /// </summary>
        private void ToggleMenuOption(MenuItems newMenu)
        {
            selectedMenu = newMenu;

            menuText.SetImageResource(Resource.Drawable.cpr_icon_text);
            menuImage.SetImageResource(Resource.Drawable.cpr_icon_image);
            menuVideo.SetImageResource(Resource.Drawable.cpr_icon_video);
            menuAudio.SetImageResource(Resource.Drawable.cpr_icon_audio);
            menuAttachment.SetImageResource(Resource.Drawable.cpr_icon_attachment);

            isPoll = false;
            pollLayout.Visibility = ViewStates.Gone;
            menuPoll.Visibility = ViewStates.Gone;
            menuPoll.SetImageResource(Resource.Drawable._1poll);

            isQuestion = false;
            menuQuestion.Visibility = ViewStates.Gone;
            menuQuestion.SetImageResource(Resource.Drawable._1question_new);

            questionLabel.Visibility = ViewStates.Gone;
            postLayout.Visibility = ViewStates.Gone;

            switch (newMenu)
            {
                case MenuItems.Text:
                    textView.Hint = Strings.PostTextPlaceholderUrl;
                    menuText.SetImageResource(Resource.Drawable.cpr_icon_text_new);
                    menuPoll.Visibility = ViewStates.Visible;
                    menuQuestion.Visibility = ViewStates.Visible;
                    break;
                case MenuItems.Image:
                    textView.Hint = Strings.PostTextPlaceholderNormal;
                    menuImage.SetImageResource(Resource.Drawable.cpr_icon_image_new);
                    break;
                case MenuItems.Video:
                    textView.Hint = Strings.PostTextPlaceholderNormal;
                    menuVideo.SetImageResource(Resource.Drawable.cpr_icon_video_new);
                    break;
                case MenuItems.Audio:
                    textView.Hint = Strings.PostTextPlaceholderNormal;
                    menuAudio.SetImageResource(Resource.Drawable.cpr_icon_audio_new);
                    break;
                case MenuItems.Attachment:
                    textView.Hint = Strings.PostTextPlaceholderNormal;
                    menuAttachment.SetImageResource(Resource.Drawable.cpr_icon_attachment_new);
                    break;
                default:
                    break;
            }
            // Every menu switch re-evaluates the publish button against the new mode.
            TogglePublishButton();
        }

        /// <summary>
        /// Enables publishing when a board is set or a post is being edited, and the current mode
        /// has content: non-blank text in Text mode, or an uploaded or existing file in the other
        /// modes.
        /// </summary>
        private void TogglePublishButton()
        {
            bool textViewEmptyStatus = false;
            bool boardStatus = false;
            bool mediaCheck = false;

            // Whitespace-only text counts as empty, so "   " keeps a Text post disabled.
            if (!string.IsNullOrEmpty(textView.Text) && textView.Text.Trim().Length != 0)
            {
                textViewEmptyStatus = true;
            }

            // An edited post counts as having a board even with no selectedBoardId, because the
            // patch goes to the post id.
            if (selectedBoardId != null || post != null)
            {
                boardStatus = true;
            }

            if (AWSPostData != null || editPostFile != null)
            {
                mediaCheck = true;
            }

            // For example, in Video mode with a board chosen and AWSPostData set, the button is
            // enabled even when the text is empty. In Text mode the same state needs non-blank
            // text.
            if ((selectedMenu == MenuItems.Text && boardStatus && textViewEmptyStatus) ||
               (selectedMenu != MenuItems.Text && boardStatus && mediaCheck))
            {
                publishButton.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.ParseColor("#4283D0"));
                publishButton.Enabled = true;
            }
            else
            {
                publishButton.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.ParseColor("#ADADAD"));
                publishButton.Enabled = false;
            }
        }

        /// <summary>
        /// Toggles question mode. Turning it on also turns the poll off, and turning it off hides
        /// the question label.
        /// </summary>
        void MenuQuestion_Click(object sender, EventArgs e)
        {
            if (isQuestion)
            {
                isQuestion = false;
                menuQuestion.SetImageResource(Resource.Drawable._1question_new);
                questionLabel.Visibility = ViewStates.Gone;
            }
            else
            {
                isQuestion = true;
                menuQuestion.SetImageResource(Resource.Drawable._1question_hover);

                isPoll = false;
                menuPoll.SetImageResource(Resource.Drawable._1poll);
                pollLayout.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Toggles the poll. Turning it on also clears question mode, so at most one of the two is
        /// active.
        /// </summary>
        private void MenuPoll_Click(object sender, EventArgs e)
        {
            if (isPoll)
            {
                isPoll = false;
                menuPoll.SetImageResource(Resource.Drawable._1poll);
                pollLayout.Visibility = ViewStates.Gone;
            }
            else
            {
                isPoll = true;
                menuPoll.SetImageResource(Resource.Drawable._1poll_hover);
                pollLayout.Visibility = ViewStates.Visible;

                isQuestion = false;
                menuQuestion.SetImageResource(Resource.Drawable._1question_new);
                questionLabel.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Runs on every edit of the text box. It refreshes the publish button and typeface, and in
        /// Text mode while online refreshes the link preview from the first URL in the text.
        /// </summary>
        public async void TextView_TextChanged(object sender, TextChangedEventArgs e)
        {
            TogglePublishButton();

            // Empty text switches to italic, where the hint is displayed; any text switches back
            // to the normal style.
            if (string.IsNullOrEmpty(textView.Text))
            {
                textView.SetTypeface(sourceSansPro, TypefaceStyle.Italic);
            }
            else
            {
                textView.SetTypeface(sourceSansPro, TypefaceStyle.Normal);
            }

            // In media modes, or offline, the preview is left as it is.
            if (selectedMenu != MenuItems.Text || IsOffline())
            {
                return;
            }

            string urlCoords = _platformServices.DetectFirstPostUrl(textView.Text);
            if (!string.IsNullOrEmpty(urlCoords))
            {
                postLayout.Visibility = ViewStates.Visible;
                await DisplayPostUrl(urlCoords);
            }
            else
            {
                postLayout.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Opens the first URL in the current text in WebViewActivity. The URL is detected again
        /// from the text when tapped, and the activity is started from the application context.
        /// </summary>
        private void PostUrlClicked(object sender, EventArgs e)
        {
            string url = _platformServices.DetectFirstPostUrl(textView.Text);
            Intent intent = new Intent(Android.App.Application.Context, typeof(WebViewActivity));
            intent.PutExtra("url", url);

            if (Build.VERSION.SdkInt <= BuildVersionCodes.M || Build.VERSION.SdkInt > BuildVersionCodes.OMr1)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }

            Android.App.Application.Context.StartActivity(intent);
        }

        /// <summary>
        /// Fetches link metadata for the URL through the data store and fills the preview card. It
        /// falls back to a "no preview" card with a visit-page prompt.
        /// </summary>
        private async Task DisplayPostUrl(string url)
        {
            var json = await DataStore.Instance.GetIframelyData(url,
                FuncExtensions.Partial<string, Task<HttpResponseMessage>>(FetchFunctions.GetIframelyData, url));

            string errorCode = null;
            // An error object is read only when the JSON has values, and its code is taken as a
            // string.
            if (json.HasValues && (json["error"] != null))
            {
                errorCode = (string)json["error"]["code"];
            }

            // Parsed as (error code starting with "4") or (no thumbnail_url). For example, error
            // "404" gives the fallback card, and so does an error-free response without a
            // thumbnail. Error "500" with a thumbnail still shows the full card.
            if (errorCode != null && errorCode.StartsWith("4") || json["thumbnail_url"] == null)
            {
                postBackgroundImage.Visibility = ViewStates.Visible;
                postImage.Visibility = ViewStates.Gone;
                postTitle.Visibility = ViewStates.Gone;
                postDesciption.Visibility = ViewStates.Gone;
                postProvider.Visibility = ViewStates.Gone;

                postClickHereLayout.Visibility = ViewStates.Visible;
                // Builds the fallback text on two lines: the no-preview message, then the
                // click-here and visit-page strings joined together.
                var noPreviewMessage = Strings.NoPreviewAvailable + "\n" +
                                       Strings.Clickhere + Strings.VisitPage;
                postClickHere.Text = noPreviewMessage;
            }
            else
            {
                postBackgroundImage.Visibility = ViewStates.Gone;
                postImage.Visibility = ViewStates.Visible;
                postTitle.Visibility = ViewStates.Visible;
                postDesciption.Visibility = ViewStates.Visible;
                postProvider.Visibility = ViewStates.Visible;
                postClickHereLayout.Visibility = ViewStates.Gone;

                if (json["thumbnail_url"] == null)
                {
                    postImage.SetImageDrawable(null);
                }
                else
                {
                    // The thumbnail is retried up to 3 times 200 ms apart and downsampled to 200
                    // by 200.
                    ImageService.Instance.LoadUrl((string)json["thumbnail_url"])
               .Retry(3, 200)
               .DownSample(200, 200)
               .Into(postImage);
                }

                // A missing title, description or provider_name casts to null and leaves that
                // field blank.
                postTitle.Text = (string)json["title"];
                postDesciption.Text = (string)json["description"];
                postProvider.Text = (string)json["provider_name"];
            }
        }

        /// <summary>
        /// Requires at least two option rows and no blank option. It expects each row to be a
        /// RelativeLayout whose first child is the option text view, and skips rows whose first
        /// child is not a TextView.
        /// </summary>
        private bool CheckMinimumPollOptions()
        {
            if (pollLayoutLinear.ChildCount < 2)
            {
                AndroidUtils.DisplayToast(Strings.PollMinimumOptionError);
                return false;
            }

            for (int i = 0; i < pollLayoutLinear.ChildCount; i++)
            {
                RelativeLayout pollChild0 = (RelativeLayout)pollLayoutLinear.GetChildAt(i);
                // Trimming catches whitespace-only options. For example, rows "Yes", "  " and "No"
                // fail on the second row with the empty-option toast.
                if (pollChild0.GetChildAt(0) is TextView && string.IsNullOrEmpty(((TextView)pollChild0.GetChildAt(0)).Text.Trim()))
                {
                    AndroidUtils.DisplayToast(Strings.PollOptionEmptyError);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Validates in a fixed order: poll options first, then text length, then the network. It
        /// then builds the request parameters, creates or patches the post, reports the outcome and
        /// always closes the page.
        /// </summary>
        public async void PublishButton_Click(object sender, EventArgs e)
        {
            if (isPoll && !CheckMinimumPollOptions())
            {
                return;
            }

            // The limit is 500 characters. For example, 512 characters shows the PostContains
            // string, then "512", then the limit text, and the post is not sent.
            if (textView.Text.Length > 500)
            {
                AndroidUtils.DisplayToast(Strings.PostContains + textView.Text.Length.ToString() + Strings.PostTextMaxCharLimit);
                return;
            }

            if (IsOffline())
            {
                AndroidUtils.DisplayToast(Strings.InternetTryAgain);
                return;
            }

            // Disabled before any await, so further taps are ignored until the page closes at the
            // end of this method.
            publishButton.Enabled = false;
            publishButton.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.ParseColor("#ADADAD"));

            Dictionary<string, object> postParams = null;

            if (selectedMenu == MenuItems.Text)
            {
                if (isPoll)
                {
                    posttype = "Poll";

                    List<Dictionary<string, object>> listOfOptions = new List<Dictionary<string, object>>();

                    // Options are numbered by their on-screen order starting at 1, with a null
                    // resourceId. For example, rows "Yes" and "No" serialize as
                    // [{"id":1,"text":"Yes","resourceId":null},{"id":2,"text":"No","resourceId":null}].
                    for (int i = 0; i < pollLayoutLinear.ChildCount; i++)
                    {
                        RelativeLayout pollChild0 = (RelativeLayout)pollLayoutLinear.GetChildAt(i);
                        if (pollChild0.GetChildAt(0) is TextView)
                        {
                            TextView pollOption = (TextView)pollChild0.GetChildAt(0);
                            var option = new Dictionary<string, object>
                            {
                                { "id", i + 1 },
                                { "text", pollOption.Text },
                                { "resourceId", null }
                            };
                            listOfOptions.Add(option);
                        }
                    }

                    string optionsJson = JsonConvert.SerializeObject(listOfOptions);
                    // Text posts pass the box text as both the text and the content argument, with
                    // the posting type POLL, QUESTION or DEFAULT. post?.Id is null for a new post.
                    postParams = Helper.Instance.GenerateCreatePostParams("TEXT", textView.Text, textView.Text,
                                 "POLL", optionsJson, post?.Id, false);
                }
                else if (isQuestion)
                {
                    posttype = "Question";
                    postParams = Helper.Instance.GenerateCreatePostParams("TEXT", textView.Text, textView.Text,
                                 "QUESTION", null, post?.Id, false);
                }
                else
                {
                    posttype = "Text";
                    postParams = Helper.Instance.GenerateCreatePostParams("TEXT", textView.Text, textView.Text,
                                 "DEFAULT", null, post?.Id, false);
                }
            }
            else
            {
                // Media posts send AWSPostData as content. The final flag is true only while the
                // edited post still holds its original file reference.
                if (editPostFile != null)
                {
                    postParams = Helper.Instance.GenerateCreatePostParams("FILE", textView.Text, AWSPostData,
                             "DEFAULT", null, post?.Id, true);
                }
                else
                {
                    postParams = Helper.Instance.GenerateCreatePostParams("FILE", textView.Text, AWSPostData,
                             "DEFAULT", null, post?.Id, false);
                }
            }

            HttpResponseMessage responseMessage = null;

            try
            {
                var primeApiService = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();

                // A new post is created on selectedBoardId. An edit is patched by post id, and the
                // cached copy of that post is removed from the helper store.
                if (post == null)
                {
                    responseMessage = await primeApiService.UserInitiated.PostOnBoard(selectedBoardId, postParams, Authorize.Instance.getAuthForHeader(false));
                }
                else
                {
                    responseMessage = await primeApiService.UserInitiated.PatchPost(post.Id, postParams, Authorize.Instance.getAuthForHeader(false));
                    Helper.Instance.RemoveKeyFromStore(Helper.Instance.CreateKey(post.Id, AndroidUtils.POST));
                }

                // Throws for a non-success status. responseMessage is already assigned, so the
                // catch can still read a 401.
                responseMessage.EnsureSuccessStatusCode();

                if (post == null)
                {
                    // Tracking action for posting.
                    if (selectedMenu == MenuItems.Audio) { posttype = "Audio-Captured"; }
                    // Only new posts are tracked, with the source "App" and the current posttype
                    // label.
                    var platformServices = DependencyService.Get<IPlatformServices>();
                    var attributes = new Dictionary<string, string>();
                    attributes.Add("PostCreatedFrom", "App");
                    attributes.Add("PostType", posttype);
                    platformServices.trackAction1("PostCreated", attributes);
                }

                var responseJson = await _jsonApiConverter.ExtractJsonContent(responseMessage);

                // A missing isCurated token converts to false. Curated posts get one message,
                // non-ACTIVE posts another, and active posts a third.
                bool isCurated = Convert.ToBoolean(responseJson.SelectToken("$.data.attributes.isCurated"));
                string state = responseJson.SelectToken("$.data.attributes.state").ToString();
                if (isCurated)
                {
                    AndroidUtils.DisplayToast(Strings.PostSentForCuration);
                }
                else if (state != "ACTIVE")
                {
                    AndroidUtils.DisplayToast(Strings.PostSuccessCuration);
                }
                else
                {
                    AndroidUtils.DisplayToast(Strings.PostSuccessNoCuration);
                }

                Helper.Instance.RefreshPostDelete();
                // After a successful publish the captured file is deleted here; ExitCreatePost
                // then clears any remaining attachment state.
                if (mediaFile != null)
                {
                    mediaFile.Delete();
                    mediaFile = null;
                }
            }
            catch (System.Exception ex)
            {
                // A 401 response means no permission on the board. Any other failure, including a
                // network exception before a response, shows the network error.
                if (responseMessage != null && responseMessage.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    AndroidUtils.DisplayToast(Strings.NoPermissionOnBoard);
                }
                else
                {
                    AndroidUtils.DisplayToast(Strings.NetworkError);
                }
            }

            // Runs after both success and failure, so a publish attempt always discards
            // attachments and closes the page.
            ExitCreatePost();
        }

        /// <summary>
        /// Hides the camera preview and resets the play control. It then clears whichever of the
        /// image or video is visible, stopping playback and unsetting the URI for a video.
        /// </summary>
        private void RemoveCameraLayout()
        {
            this.cameraControlShouldHide = false;
            cameraControl.SetImageResource(Resource.Drawable.play);
            cameraLayout.Visibility = ViewStates.Gone;
            if (cameraImage.Visibility == ViewStates.Visible)
            {
                cameraImage.SetImageDrawable(null);
            }
            else if (cameraVideo.Visibility == ViewStates.Visible)
            {
                cameraVideo.StopPlayback();
                cameraVideo.SetVideoURI(null);
            }
        }

        /// <summary>
        /// Returns the form to a plain Text post. It hides both attachment cards, cancels a running
        /// upload, disposes the picked file, deletes any captured file from storage, forgets the
        /// edited resource and upload result, then resets the menu.
        /// </summary>
        private void DisposeAttachedObjects()
        {
            fileLayout.Visibility = ViewStates.Gone;
            RemoveCameraLayout();

            if (Helper.Instance.UploadCancellationTokenSource != null && !(Helper.Instance.UploadCancellationTokenSource.IsCancellationRequested))
            {
                Helper.Instance.UploadCancellationTokenSource.Cancel();
            }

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
            if (editPostFile != null)
            {
                editPostFile = null;
            }
            AWSPostData = null;
            // ToggleMenuOption also re-evaluates the publish button, so callers that run
            // TogglePublishButton afterwards evaluate the same state twice.
            ToggleMenuOption(MenuItems.Text);
        }

        /// <summary>
        /// Asks for confirmation with the discard wording for a new post or an edit, and leaves
        /// only if the user picks Discard.
        /// </summary>
        async void CancelButton_Click(object sender, EventArgs e)
        {
            string warningMessage = null;
            if (post == null)
            {
                warningMessage = Strings.PostDiscardWarning;
            }
            else
            {
                warningMessage = Strings.PostEditDiscardWarning;
            }
            var response = await AndroidUtils.DisplayAlert(Strings.ConfirmationRequired, warningMessage, Strings.Discard, Strings.Cancel);
            
            if (response)
            {
                ExitCreatePost();
            }
        }

        /// <summary>
        /// Clears the chosen board and shows the board picker again, which disables publishing for
        /// a new post.
        /// </summary>
        void SelectedButton_Click(object sender, EventArgs e)
        {
            selectedBoard.Text = "";
            selectedBoardId = null;
            selectedBoardLayout.Visibility = ViewStates.Gone;
            selectBoardLayout.Visibility = ViewStates.Visible;
            TogglePublishButton();
        }

        /// <summary>
        /// Copies the board chosen on the search page from the shared view model. Skills are read
        /// through BoardDetails with a null check.
        /// </summary>
        void UpdateSelectedBoard(object sender, EventArgs e)
        {
            selectedBoard.Text = viewModel.SelectedBoard.Name;
            selectedBoardId = viewModel.SelectedBoard.Id;
            selectedSkills.Text = Helper.Instance.PopulateSkills(viewModel.SelectedBoard.BoardDetails?.Skills);
            selectedBoardLayout.Visibility = ViewStates.Visible;
            selectBoardLayout.Visibility = ViewStates.Gone;
            TogglePublishButton();
        }

        /// <summary>
        /// Cleans up attachments first, then pops the modal without awaiting it.
        /// </summary>
        void ExitCreatePost()
        {
            DisposeAttachedObjects();
            _navService.PopModalAsync();
        }

        /// <summary>
        /// Called from the upload running on a worker thread, so widget updates are posted to the
        /// main thread. The percent is truncated, so 42.9 shows as 42%.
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
        /// Stream upload used for picked files. It shows the progress panel, disables the media
        /// menus, creates a fresh shared cancellation token and passes it with the optional
        /// fallback stream and the maximum payload size. It returns the upload result string, or
        /// null on any exception.
        /// </summary>
        private async Task<string> UploadFileToS3(string fname, Stream stream, Stream fallbackStream = null)
        {
            fileUploadPercent.Text = "0%";
            fileUploadProgressBar.Progress = 0;
            fileUploadLayout.Visibility = ViewStates.Visible;
            this.DisableMenuOptions();

            try
            {
                Helper.Instance.RefreshUploadCancellationTokenSource();
                // The upload runs on a thread-pool thread; its progress reaches the UI through
                // UploadPartProgressEventCallback.
                string url = await Task.Run(() =>
                     SignedUpload.Instance.UploadFileToS3(
                        fname,
                        stream,
                        Helper.Instance.UploadCancellationTokenSource,
                        UploadPartProgressEventCallback,
                        AndroidUtils.Instance.GetMaxUploadPayloadSize(),
                        fallbackStream
                    ));
                fileUploadLayout.Visibility = ViewStates.Gone;
                this.EnableMenuOptions();
                return url;
            }
            catch (System.Exception ex)
            {
                this.EnableMenuOptions();
                return null;
            }
        }
        
        /// <summary>
        /// Path upload used for captured media. The path is resolved through FilePath.ResolvePath,
        /// and on success posttype is set from the file extension. The progress panel is hidden on
        /// success and failure, and null is returned on any exception.
        /// </summary>
        private async Task<string> UploadFileToS3(string fname, string fpath)
        {
            fileUploadPercent.Text = "0%";
            fileUploadProgressBar.Progress = 0;
            fileUploadLayout.Visibility = ViewStates.Visible;
            this.DisableMenuOptions();

            try
            {
                string url = await Task.Run(() =>
                     SignedUpload.Instance.UploadFileToS3(
                        fname,
                        FilePath.ResolvePath(fpath),
                        UploadPartProgressEventCallback,
                        AndroidUtils.Instance.GetMaxUploadPayloadSize()
                    ));
                fileUploadLayout.Visibility = ViewStates.Gone;
                this.EnableMenuOptions();
                posttype = Helper.Instance.GetMediaPostType(Path.GetExtension(fname));
                return url;
            }
            catch (System.Exception ex)
            {
                fileUploadLayout.Visibility = ViewStates.Gone;
                this.EnableMenuOptions();
                return null;
            }
        }
        
        /// <summary>
        /// Byte-array upload with the same panel and menu handling. On success posttype is set from
        /// the extension, and null is returned on any exception.
        /// </summary>
        private async Task<string> UploadFileToS3(string fname, byte[] data)
        {
            fileUploadPercent.Text = "0%";
            fileUploadProgressBar.Progress = 0;
            fileUploadLayout.Visibility = ViewStates.Visible;
            this.DisableMenuOptions();

            try
            {
                string url = await Task.Run(() =>
                     SignedUpload.Instance.UploadFileToS3(
                        fname,
                        data,
                        UploadPartProgressEventCallback,
                        AndroidUtils.Instance.GetMaxUploadPayloadSize()
                    ));
                fileUploadLayout.Visibility = ViewStates.Gone;
                this.EnableMenuOptions();
                posttype = Helper.Instance.GetMediaPostType(Path.GetExtension(fname));
                return url;
            }
            catch (System.Exception ex)
            {
                this.EnableMenuOptions();
                return null;
            }
        }

        /// <summary>
        /// Re-enables the five media menu buttons after an upload; the poll and question buttons
        /// are never disabled.
        /// </summary>
        private void EnableMenuOptions()
        {
            menuText.Enabled = true;
            menuImage.Enabled = true;
            menuVideo.Enabled = true;
            menuAudio.Enabled = true;
            menuAttachment.Enabled = true;
        }

        /// <summary>
        /// Blocks menu switching while an upload is running, since switching would discard the
        /// attachment being uploaded.
        /// </summary>
        private void DisableMenuOptions()
        {
            menuText.Enabled = false;
            menuImage.Enabled = false;
            menuVideo.Enabled = false;
            menuAudio.Enabled = false;
            menuAttachment.Enabled = false;
        }

        /// <summary>
        /// The five compose modes. Text is the initial value of selectedMenu and the mode every
        /// reset returns to.
        /// </summary>
        enum MenuItems
        {
            Text,
            Image,
            Video,
            Audio,
            Attachment
        }
    }
}
