/*
 * Shows the Android share-target page, where the user turns shared content into a post on a board
 * they pick. The page takes its intent data from the page's view model. Shared text gets a link
 * preview when it holds a URL and the device is online. Shared images and other files are uploaded
 * first, and the value the upload returns becomes the post content. The text box, selectedBoardId
 * and AWSPostData together decide through TogglePublishButton whether publishing is allowed.
 * Publishing, a confirmed cancel or a failed setup each close the page by popping the modal.
 */
using System;
using Android.Text;
using Xamarin.Forms.Platform.Android;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.App;
using Android.Content;
using CaptivatePrime.Services;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using CaptivatePrime.Model;
using System.Collections.Generic;
using Splat;
using CaptivatePrime.ViewModels;
using Android.Views;
using Android.OS;
using ModernHttpClient;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Java.Net;
using Java.IO;
using FFImageLoading;
using FFImageLoading.Views;
using FFImageLoading.Work;
using Plugin.FilePicker;
using CaptivatePrime.Resources;
using View = Android.Views.View;
using Button = Android.Widget.Button;
using RelativeLayout = Android.Widget.RelativeLayout;
using ProgressBar = Android.Widget.ProgressBar;
using Path = System.IO.Path;

[assembly: ExportRenderer(typeof(CaptivatePrime.SharePage), typeof(CaptivatePrime.Droid.SharePageRenderer))]
namespace CaptivatePrime.Droid
{
    public class SharePageRenderer : PageRenderer
    {
        #region variables
        private readonly INavigationService _navService;
        private readonly IPlatformServices _platformServices;
        private readonly IJsonApiConverter _jsonApiConverter;
        private View view;
        private Activity activity;
        private Android.Widget.Toolbar toolbar;
        private ImageViewAsync imageView;
        private TextView textView;
        private Button publishButton;
        private TextView selectedBoard;
        private TextView selectedSkills;
        private ImageView selectedButton;
        private RelativeLayout selectedLayout;
        private LinearLayout selectBoardLayout;
        private RelativeLayout selectedBoardLayout;
        private TextView selectedBoardLabel;
        private RelativeLayout postLayout;
        private ImageViewAsync postImage;
        private TextView postTitle;
        private TextView postDesciption;
        private TextView postProvider;
        private RelativeLayout postClickHereLayout;
        private TextView postClickHere;
        private ImageView postBackgroundImage;
        private ProgressBar progressBar;
        private ImageView cancelButton;
        /// <summary>
        /// Static, so every instance of this renderer shares it. InitShareExtension assigns it, and
        /// OpenSearchBoardPage and UpdateSelectedBoard read it, so it must be set before the user
        /// can reach the board controls.
        /// </summary>
        private static CaptivatePrime.ViewModels.SharePageViewModel viewModel;
        private TextView searchLabel;
        /// <summary>
        /// Null means no board is chosen yet. TogglePublishButton keeps publishing disabled until
        /// this is set.
        /// </summary>
        private string selectedBoardId;
        /// <summary>
        /// The shared content's MIME type. A "text/" prefix selects the text-and-preview path
        /// everywhere in this class; any other type is handled as a file upload.
        /// </summary>
        private string intentType;

        /// <summary>
        /// Sent only as the PostType analytics property after a successful publish. It becomes
        /// "Url" once a link is detected, "Image" for images, or the media type derived from a file
        /// extension.
        /// </summary>
        private string posttype = "Text";

        private RelativeLayout fileUploadLayout;
        private ProgressBar fileUploadProgressBar;
        private TextView fileUploadPercent;
        private TextView fileUploadLabel;
        private TextView fileStopUpload;

        private RelativeLayout fileLayout;
        private TextView fileName;
        private TextView fileDetails;
        private ImageView fileClose;

        /// <summary>
        /// Holds the value the upload returns, or null until an upload succeeds. Non-text shares
        /// need it before they can publish, and it is sent as the post content.
        /// </summary>
        private String AWSPostData;
        private Typeface sourceSansPro;
        #endregion

        /// <summary>
        /// The services and the font are resolved once here. The typeface is reused by both the
        /// shared text setup and TextView_TextChanged.
        /// </summary>
        public SharePageRenderer(Android.Content.Context context) : base(context)
        {
            _navService = Locator.CurrentMutable.GetService<INavigationService>();
            _platformServices = DependencyService.Get<IPlatformServices>();
            _jsonApiConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();
            sourceSansPro = Typeface.CreateFromAsset(Context.Assets, "SourceSansPro-Regular.ttf");
        }

        /// <summary>
        /// Setup runs only when the page is first attached, with no old element and a current one.
        /// Any exception thrown while wiring or initialising shows a network error and closes the
        /// page.
        /// </summary>
        protected override async void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null || Element == null)
            {
                return;
            }

            try
            {
                activity = this.Context as Activity;

                // The layout is inflated with attachToRoot false and then added by hand. Because
                // it is not a Forms child, OnLayout must measure and place it.
                view = activity.LayoutInflater.Inflate(Resource.Layout.CreatePostPage, this, false);
                this.AddView(view);

                toolbar = view.FindViewById<Android.Widget.Toolbar>(Resource.Id.createPostToolbar);

                imageView = view.FindViewById<ImageViewAsync>(Resource.Id.imageView);

                textView = view.FindViewById<TextView>(Resource.Id.text);

                selectedLayout = view.FindViewById<RelativeLayout>(Resource.Id.selectedBoardmain);
                selectBoardLayout = view.FindViewById<LinearLayout>(Resource.Id.selectBoardmain);
                selectedBoardLayout = view.FindViewById<RelativeLayout>(Resource.Id.selectedBoard);
                selectedBoardLabel = view.FindViewById<TextView>(Resource.Id.selectBoardLabel);
                selectedBoard = view.FindViewById<TextView>(Resource.Id.selectedBoardName);
                selectedSkills = view.FindViewById<TextView>(Resource.Id.selectedBoardSkill);
                selectedButton = view.FindViewById<ImageView>(Resource.Id.deleteSelectedBoard);

                postLayout = view.FindViewById<RelativeLayout>(Resource.Id.postttt);
                postImage = view.FindViewById<ImageViewAsync>(Resource.Id.image);
                postTitle = view.FindViewById<TextView>(Resource.Id.posttitle);
                postDesciption = view.FindViewById<TextView>(Resource.Id.postdescription);
                postProvider = view.FindViewById<TextView>(Resource.Id.postprovider);
                postClickHereLayout = view.FindViewById<RelativeLayout>(Resource.Id.postclickherelayout);
                postClickHere = view.FindViewById<TextView>(Resource.Id.clickHere);
                postClickHere.Click += PostUrlClicked;
                postBackgroundImage = view.FindViewById<ImageView>(Resource.Id.noimage);

                cancelButton = view.FindViewById<ImageView>(Resource.Id.titlebarleft);
                publishButton = view.FindViewById<Button>(Resource.Id.publishButton);
                searchLabel = view.FindViewById<TextView>(Resource.Id.header);

                selectedLayout.Click += OpenSearchBoardPage;
                selectBoardLayout.Click += OpenSearchBoardPage;
                cancelButton.Click += CancelButton_Click;
                publishButton.Click += PublishButton_Click;
                selectedButton.Click += SelectedButton_Click;
                // The handler is attached before InitShareExtension assigns the shared text, so
                // that assignment also runs TextView_TextChanged.
                textView.TextChanged += TextView_TextChanged;

                fileUploadLayout = view.FindViewById<RelativeLayout>(Resource.Id.fileUploadLayout);
                fileUploadProgressBar = view.FindViewById<ProgressBar>(Resource.Id.progressBarHorizontal);
                fileUploadPercent = view.FindViewById<TextView>(Resource.Id.progressBarHorizontalNumber);
                fileUploadLabel = view.FindViewById<TextView>(Resource.Id.undertitle);
                fileStopUpload = view.FindViewById<TextView>(Resource.Id.removestatus);
                fileStopUpload.Visibility = ViewStates.Gone;
                
                fileLayout = view.FindViewById<RelativeLayout>(Resource.Id.file);
                fileName = view.FindViewById<TextView>(Resource.Id.title);
                fileDetails = view.FindViewById<TextView>(Resource.Id.content);
                fileClose = view.FindViewById<ImageView>(Resource.Id.del);

                (Element as SharePage).UpdateSelectedBoard += UpdateSelectedBoard;

                SetLocalizationStrings();
                // The user load starts before share setup so the two run at the same time. It is
                // awaited afterwards in its own try, so a failure there never closes the page.
                Task userDataTask = LoadUserData();
                await InitShareExtension();
                try
                {
                    await userDataTask;
                }
                catch (Exception)
                {
                    // user info is optional for posting; keep the page usable
                }
            } catch (Exception E)
            {
                AndroidUtils.DisplayToast(Strings.NetworkError);
                ExitShareExtension();
            }
        }

        private void SetLocalizationStrings()
        {
            toolbar.Title = Strings.CreateNewPostTitle;
            textView.Hint = Strings.PostTextPlaceholderUrl;
            this.searchLabel.Text = Strings.PostingBoard;
            this.fileUploadLabel.Text = Strings.UploadingFile;
            this.publishButton.Text = Strings.Post;
            this.selectedBoardLabel.Text = Strings.SelectBoard;
        }

        private async Task InitShareExtension()
        {
            // Stored in the static field so the board handlers can use it later.
            viewModel = (Element as SharePage).ViewModel;
            intentType = (Element as SharePage).ViewModel.IntentType;

            // Text shares put the intent data straight into the text box. Other shares treat
            // IntentInfo as a file path and IntentFileName as its display name.
            if (intentType.StartsWith("text/"))
            {
                textView.Text = (Element as SharePage).ViewModel.IntentInfo;
                textView.SetTypeface(sourceSansPro, Android.Graphics.TypefaceStyle.Normal);
                if (!IsOffline())
                {
                    string url = _platformServices.DetectFirstPostUrl(textView.Text);
                    if (!String.IsNullOrEmpty(url))
                    {
                        this.posttype = "Url";
                        postLayout.Visibility = ViewStates.Visible;
                        // A failed link preview leaves the text to share without it.
                        try
                        {
                            await DisplayPostUrl(url);
                        }
                        catch (Exception)
                        {
                            postLayout.Visibility = ViewStates.Gone;
                        }
                    }
                }
            }
            else
            {
                string fname = (Element as SharePage).ViewModel.IntentFileName;
                string fpath = (Element as SharePage).ViewModel.IntentInfo;
                
                if (intentType.StartsWith("image/"))
                {
                    posttype = "Image";

                    // Runs on the file before FFImageLoading is asked to read it, so the preview
                    // reads the file after this step.
                    AndroidUtils.RotateImage(fpath);
                    // With Retry(3, 200), FFImageLoading retries a failed load up to three times,
                    // 200 ms apart.
                    ImageService.Instance.LoadFile(fpath).Retry(3, 200).Into(imageView);
                    imageView.Visibility = ViewStates.Visible;
                }
                else
                {
                    fileName.Text = fname;
                    // The size label comes from reading the whole file into memory and taking the
                    // array length.
                    byte[] bufferFile = System.IO.File.ReadAllBytes(fpath);
                    string fileSize = Helper.Instance.GetBytesReadable(bufferFile.Length);
                    string extension = Path.GetExtension(fname);
                    // Path.GetExtension keeps the dot. For "report.pdf" the label starts ".PDF
                    // FILE / " followed by the readable size.
                    fileDetails.Text = extension.ToUpper() + " FILE / " + fileSize;
                    fileClose.Visibility = ViewStates.Gone;
                    fileLayout.Visibility = ViewStates.Visible;

                    posttype = Helper.Instance.GetMediaPostType(extension);
                }

                // Images and other files are both uploaded here. A null result means the upload
                // threw, so the page reports a network error and closes.
                AWSPostData = await UploadFileToS3(fname, fpath);
                if (AWSPostData == null)
                {
                    AndroidUtils.DisplayToast(Strings.NetworkError);
                    ExitShareExtension();
                    return;
                }
                // Publishing stays disabled unless a board has already been chosen, because the
                // publish rule needs both a board and the upload.
                this.TogglePublishButton();
            }
        }

        private async Task LoadUserData()
        {
            // User info is looked up under the current user ID followed by "_user", with
            // FetchFunctions.GetUserInfo passed as the fetch function.
            var userInfo = await CaptivatePrime.Utils.DataStore.Instance.GetObjectAndUpdate<UserInfo>(CaptivatePrime.Utils.Authorize.Instance.getUserID() + "_user", FetchFunctions.GetUserInfo);


            TextView name = view.FindViewById<TextView>(Resource.Id.user_name);
            // A missing user leaves the name blank.
            name.Text = userInfo?.Name??"";
            var profilePic = view.FindViewById<ImageViewAsync>(Resource.Id.user_profile_pic);
            // The bundled "user" image is used when the user or the avatar URL is null (the ??
            // true case) or when the URL contains ".svg". Any other URL is loaded directly, scaled
            // down to 100 by 100 and cropped to a circle.
            if (userInfo?.AvatarUrl?.Contains(".svg") ?? true)
            {
                ImageService.Instance.LoadCompiledResource("user").DownSample(height: 100, width: 100, upscale: null).Retry(3, 200).Transform(new FFImageLoading.Transformations.CircleTransformation()).Into(profilePic);
            }
            else
            {
                ImageService.Instance.LoadUrl(userInfo.AvatarUrl).DownSample(height: 100, width: 100, upscale: null).Retry(3, 200).Transform(new FFImageLoading.Transformations.CircleTransformation()).Into(profilePic);
            }
        }

        private bool IsOffline()
        {
            return !_platformServices.CheckNetworkConnection();
        }

        /// <summary>
        /// Runs on every edit of the text box. The publish state is refreshed first so it follows
        /// the text even when no preview is shown.
        /// </summary>
        public async void TextView_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            TogglePublishButton();
            // The empty box, which shows the hint, is drawn in italic; typed text is drawn normal.
            if (string.IsNullOrEmpty(textView.Text))
            {
                textView.SetTypeface(sourceSansPro, Android.Graphics.TypefaceStyle.Italic);
            }
            else
            {
                textView.SetTypeface(sourceSansPro, Android.Graphics.TypefaceStyle.Normal);
            }

            // File shares and offline devices never fetch a preview.
            if (!intentType.StartsWith("text/") || IsOffline())
            {
                return;
            }

            // The preview always follows the first URL in the current text. When the text no
            // longer holds one, the preview card is hidden.
            string url = _platformServices.DetectFirstPostUrl(textView.Text);
            if (!String.IsNullOrEmpty(url))
            {
                this.posttype = "Url";
                postLayout.Visibility = ViewStates.Visible;
                await DisplayPostUrl(url);
            }
            else
            {
                postLayout.Visibility = ViewStates.Gone;
            }
        }

        private void PostUrlClicked(object sender, EventArgs e)
        {
            // The URL is parsed again from the text at click time, so the page opens whatever link
            // the box holds now.
            string url = _platformServices.DetectFirstPostUrl(textView.Text);
            Intent intent = new Intent(Android.App.Application.Context, typeof(CaptivatePrime.Droid.WebViewActivity));
            intent.PutExtra("url", url);

            // The NewTask flag is set on every API level except 24 through 27.
            if ((int)Android.OS.Build.VERSION.SdkInt <= 23 || (int)Android.OS.Build.VERSION.SdkInt > 27)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }

            Android.App.Application.Context.StartActivity(intent);
        }

        private async Task DisplayPostUrl(string url)
        {
            // The preview JSON is obtained through DataStore.GetIframelyData, with
            // FetchFunctions.GetIframelyData bound to the URL by Partial.
            JToken jsonObject = await CaptivatePrime.Utils.DataStore.Instance.GetIframelyData(url, new Func<string, Task<HttpResponseMessage>>(FetchFunctions.GetIframelyData).Partial(url));

            //Check Error
            String error = null;
            // An error code is read only when the JSON has content and an "error" member.
            if (jsonObject.HasValues && jsonObject["error"] != null)
            {
                error = (string)jsonObject["error"]["code"];
            }
            // An error code starting with "4" or a missing thumbnail_url shows the "no preview"
            // card with a link to the page. For example, code "404" gives the fallback, while code
            // "500" with a thumbnail still shows the full preview.
            if ((error != null && error.StartsWith("4")) || jsonObject["thumbnail_url"] == null)
            {

                postBackgroundImage.Visibility = ViewStates.Visible;
                postImage.Visibility = ViewStates.Gone;
                postTitle.Visibility = ViewStates.Gone;
                postDesciption.Visibility = ViewStates.Gone;
                postProvider.Visibility = ViewStates.Gone;

                postClickHereLayout.Visibility = ViewStates.Visible;
                postClickHere.Text = Strings.NoPreviewAvailable + "\n" + Strings.Clickhere + Strings.VisitPage;
            }
            else
            {
                
                postBackgroundImage.Visibility = ViewStates.Gone;
                postImage.Visibility = ViewStates.Visible;
                postTitle.Visibility = ViewStates.Visible;
                postDesciption.Visibility = ViewStates.Visible;
                postProvider.Visibility = ViewStates.Visible;

                postClickHereLayout.Visibility = ViewStates.Gone;

                if (jsonObject["thumbnail_url"] != null)
                    ImageService.Instance.LoadUrl((string)jsonObject["thumbnail_url"]).Retry(3, 200).DownSample(200, 200).Into(postImage);
                else
                    postImage.SetImageDrawable(null);

                // A missing key casts to null, which leaves that text field empty.
                postTitle.Text = (string)jsonObject["title"];
                postDesciption.Text = (string)jsonObject["description"];
                postProvider.Text = (string)jsonObject["provider_name"];
            }
        }

        public async void PublishButton_Click(object sender, EventArgs e)
        {
            //Publish Post Clicked    
            if(textView.Text.Length > 500)
            {
                AndroidUtils.DisplayToast(Strings.PostContains+ textView.Text.Length.ToString()+ Strings.PostTextMaxCharLimit);
                return;
            }
            if (IsOffline())
            {
                AndroidUtils.DisplayToast(Strings.InternetTryAgain);
                return;
            }

            // The button is disabled while the request runs. It is not enabled again, because the
            // page closes when the request ends either way.
            publishButton.Enabled = false;
            publishButton.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.ParseColor("#ADADAD"));

            Dictionary<string, object> jsonParams;
            // Text shares send the text as both the text and the content. File shares send the
            // text together with the upload value.
            if (intentType.StartsWith("text/"))
            {
                jsonParams = CaptivatePrime.Utils.Helper.Instance.GenerateCreatePostParams("TEXT", textView.Text, textView.Text, "DEFAULT");
            }
            else
            {
                jsonParams = CaptivatePrime.Utils.Helper.Instance.GenerateCreatePostParams("FILE", textView.Text, AWSPostData, "DEFAULT");
            }

            HttpResponseMessage res = null;

            try
            {
                res = await Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.PostOnBoard(selectedBoardId, jsonParams, Authorize.Instance.getAuthForHeader(false));
                // A non-success status throws here while res is already set, so the catch can tell
                // a 401 apart from other failures.
                res.EnsureSuccessStatusCode();

                IPlatformServices _platformServices = DependencyService.Get<IPlatformServices>();
                Dictionary<string, string> properties = new Dictionary<string, string>();
                properties.Add("PostCreatedFrom", "Extension");
                properties.Add("PostType", this.posttype);
                _platformServices.trackAction1("PostCreated", properties);

                var jsonObject = await _jsonApiConverter.ExtractJsonContent(res);
                // A curated post gets the curation toast. Otherwise any state other than "ACTIVE"
                // gets PostSuccessCuration, and "ACTIVE" gets PostSuccessNoCuration.
                bool curated = Convert.ToBoolean(jsonObject.SelectToken("$.data.attributes.isCurated"));
                string status = jsonObject.SelectToken("$.data.attributes.state").ToString();

                if (curated)
                {
                    AndroidUtils.DisplayToast(Strings.PostSentForCuration);
                }
                else if (status != "ACTIVE")
                {
                    AndroidUtils.DisplayToast(Strings.PostSuccessCuration);
                }
                else
                {
                    AndroidUtils.DisplayToast(Strings.PostSuccessNoCuration);
                }
            }
            catch (Exception E)
            {
                // A 401 response is reported as no permission on the board. Every other failure,
                // including one with no response, is reported as a network error.
                if (res != null && res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    AndroidUtils.DisplayToast(Strings.NoPermissionOnBoard);
                }
                else
                {
                    AndroidUtils.DisplayToast(Strings.NetworkError);
                }
            }
            // Reached after both success and failure, so every publish attempt closes the page.
            ExitShareExtension();
        }

        /// <summary>
        /// Enables publishing for text shares that have a board and non-whitespace text, and for
        /// file shares that have a board and a finished upload. For example, a text share with a
        /// board but only "  " stays disabled.
        /// </summary>
        private void TogglePublishButton()
        {
            bool text = false;
            bool board = false;
            bool file = false;

            if (!string.IsNullOrEmpty(textView.Text) && textView.Text.Trim().Length > 0)
            {
                text = true;
            }

            if (selectedBoardId != null)
            {
                board = true;
            }

            if(AWSPostData != null)
            {     
                file = true;
            }

            if ((intentType.StartsWith("text/") && board && text) || (!intentType.StartsWith("text/") && board && file))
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

        //Cancel Button
        private async void CancelButton_Click(object sender, EventArgs e)
        {
            // Only a true result, which leads to the Discard path, closes the page. Otherwise the
            // draft stays.
            bool result = await AndroidUtils.DisplayAlert(Strings.ConfirmationRequired, Strings.PostDiscardWarning, Strings.Discard, Strings.Cancel);
            if (result)
            {
                ExitShareExtension();
            }
        }

        // Close Selected Board Button
        private void SelectedButton_Click(object sender, EventArgs e)
        {
            selectedBoard.Text = "";
            // Clearing the ID is what makes TogglePublishButton disable publishing again.
            selectedBoardId = null;

            selectedBoardLayout.Visibility = ViewStates.Gone;
            selectBoardLayout.Visibility = ViewStates.Visible;

            this.TogglePublishButton();
        }

        //update Layout based on the selected Board from Search Board page
        private void UpdateSelectedBoard(object sender, EventArgs e)
        {
            // Reads the choice from the shared view model that OpenSearchBoardPage passed to the
            // search page. A null BoardDetails passes null skills to PopulateSkills.
            this.selectedBoard.Text = viewModel.SelectedBoard.Name;
            this.selectedBoardId = viewModel.SelectedBoard.Id;
            this.selectedSkills.Text = Helper.Instance.PopulateSkills(viewModel.SelectedBoard.BoardDetails?.Skills);

            selectedBoardLayout.Visibility = ViewStates.Visible;
            selectBoardLayout.Visibility = ViewStates.Gone;

            this.TogglePublishButton();
        }


        //Navigatet to Search Board Page
        private void OpenSearchBoardPage(object sender, EventArgs e)
        {
            // The share view model is handed over so the search page works on the same instance
            // that UpdateSelectedBoard reads.
            SearchBoardViewModel searchBoardVM = new SearchBoardViewModel(null, viewModel);
            // The push is not awaited, so the handler returns at once.
            _navService.PushModalAsync(searchBoardVM);
        }


        //Layout method called when other layouts are changed
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // The inflated view is measured exactly to this renderer's bounds and placed at its
            // origin. For example, l=0 and r=1080 give it a width of exactly 1080.
            base.OnLayout(changed, l, t, r, b);
            var msw = MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            var msh = MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);
            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);
        }

        private void ExitShareExtension()
        {
            // Not awaited, so callers carry on while the modal closes.
            _navService.PopModalAsync();
        }

        /// <summary>
        /// The upload runs on a background task, so the UI updates are posted to the main thread.
        /// The percent is truncated, so 42.7 shows as "42%".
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
        /// Returns the upload's result, or null if anything throws. On failure the progress panel
        /// stays visible because only the success path hides it.
        /// </summary>
        private async Task<String> UploadFileToS3(string fname, string fpath)
        {
            fileUploadPercent.Text = "0%";
            fileUploadProgressBar.Progress = 0;
            fileUploadLayout.Visibility = ViewStates.Visible;

            try
            {
                CancellationToken ct = CancellationToken.None;

                // StartNew with a lambda that returns a Task gives a Task<Task<string>>. The
                // double await waits for the outer task and then for the inner upload. LongRunning
                // hints that a dedicated thread should be used.
                var s3Url = await await Task.Factory.StartNew(() =>
                    SignedUpload.Instance.UploadFileToS3(fname, FilePath.ResolvePath(fpath), new SignedUpload.UploadProgressCallback(UploadPartProgressEventCallback), AndroidUtils.Instance.GetMaxUploadPayloadSize())
                    , ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                fileUploadLayout.Visibility = ViewStates.Gone;

                // Sets posttype from the extension again, which overwrites the "Image" set for
                // image shares.
                posttype = Helper.Instance.GetMediaPostType(Path.GetExtension(fname));

                return s3Url;
            }
            catch (Exception E)
            {
                return null; 
            }
        }
    }
}
