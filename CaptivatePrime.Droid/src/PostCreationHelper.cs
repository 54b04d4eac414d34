/*
 * Builds the Android row views for social feed posts. Each public Create*Post method inflates a
 * layout for one kind of post (poll, video, audio, question, URL, image, document or text), fills
 * in the author avatar, name and localized date, and sets up the content and tap handlers for that
 * kind. Every one of them ends by wiring the options button through CreatePostOptions. The class
 * keeps no fields; rows read media URLs and link previews from Helper.Instance.objectStore and
 * share a static document-open flag in AndroidUtils. Bitmap decoding runs on Task.Run and results
 * are posted back with Device.BeginInvokeOnMainThread. A poll row runs CreatePollOptions and then
 * UpdatePollOptions, and SubmitPollChoice calls UpdatePollOptions again with the refetched post.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Text.Style;
using Android.Text.Util;
using Android.Views;
using Android.Widget;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Views;
using FFImageLoading;
using FFImageLoading.Transformations;
using FFImageLoading.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Debug = System.Diagnostics.Debug;
using Math = System.Math;
using Thread = System.Threading.Thread;
using Uri = Android.Net.Uri;
using View = Android.Views.View;
using RelativeLayout = Android.Widget.RelativeLayout;
using RadioButton = Android.Widget.RadioButton;
using ProgressBar = Android.Widget.ProgressBar;
using TextAlignment = Android.Views.TextAlignment;
using static CaptivatePrime.Droid.AndroidUtils;
namespace CaptivatePrime.Droid
{
    using Xamarin.Essentials;
    
/// <summary>
/// The class holds only static methods and one nested listener type. Each call builds a new view
/// and a new holder, so nothing carries over from one row to the next except what lives in
/// Helper.Instance.objectStore and AndroidUtils.
/// </summary>
public class PostCreationHelper
    {

        /// <summary>
        /// Builds a poll row. The layout is inflated with parent's context and parent's layout
        /// parameters but is not attached, so the caller must add the returned view. context1 is
        /// passed on to the poll helpers for resources and display density.
        /// </summary>
        public static View CreatePollPost(PageRenderer renderer, Context context1, ViewGroup parent, Post post, int position, string caller)
        {
            View view = (View)LayoutInflater.From(((View)parent).Context).Inflate(Resource.Layout.poll, parent, false);
            ImageViewAsync userImage = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.userimage);
            TextView userName = (TextView)view.FindViewById<TextView>(Resource.Id.userName);
            TextView creationDate = (TextView)view.FindViewById<TextView>(Resource.Id.creationDate);
            TextView pollQuestion = (TextView)view.FindViewById<TextView>(Resource.Id.pollQuestion);
            ImageViewAsync postOptions = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.postOptions);
            // Header posts show no options button. The click handler is still attached, but it
            // cannot be reached while the button is hidden.
            if (caller == AndroidUtils.HEADER)
            {
                postOptions.Visibility = ViewStates.Gone;
            }
            TextView submitChoice = (TextView)view.FindViewById<TextView>(Resource.Id.submitPollChoice);
            
            // The holder is stored on the view's Tag and then read straight back, so the rest of
            // the method and the async callbacks reach the child views through one object. The
            // cast on the next line works only because the Tag was set to this exact type just
            // before.
            view.Tag = new PostPollHolder { UserImage = userImage, UserName = userName, CreationDate = creationDate, PollQuestion = pollQuestion, Submit = submitChoice };
            var holder = (PostPollHolder)view.Tag;

            if (post.CreatedBy.AvatarUrl != null)
            {
                // SVG avatars are not loaded from the URL. The bundled "user" image is shown
                // instead. When the avatar URL is null, nothing is loaded.
                if (!post.CreatedBy.AvatarUrl.Contains(".svg"))
                {
                    // The remote avatar is retried up to 3 times with a 200 ms delay, downsampled
                    // to the image view's Width and Height, and cropped to a circle. The size is
                    // read right after inflation, before the view has been laid out.
                    ImageService.Instance.LoadUrl(post.CreatedBy.AvatarUrl)
                        .Retry(3, 200)
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Transform(new CircleTransformation())
                        .Into(holder.UserImage);
                }
                else
                {
                    // The compiled resource named "user" gets the same circle crop and
                    // downsampling as the remote avatar, so both paths give a round avatar of the
                    // same size.
                    ImageService.Instance.LoadCompiledResource("user")
                        .Transform(new CircleTransformation())
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Into(holder.UserImage);
                }
            }

            holder.UserName.Text = post.CreatedBy.Name;
            holder.CreationDate.Text = LocalizeDateString(post);
            holder.PollQuestion.Text = post.Text;
            // AddClickableLinks reads the text back from the view, so the Text assignment must
            // come first. If the order were swapped, the helper would find empty text and return
            // without adding any links.
            AddClickableLinks(holder.PollQuestion);
            // CreatePollOptions appends to these two lists in lockstep. Index i in one list
            // matches index i in the other, and both match option number i + 1 in the poll data.
            List<RadioButton> radioBtnList = new List<RadioButton>();
            List<RelativeLayout> radioViewList = new List<RelativeLayout>();
            // Create must run before Update, because Update indexes into the two lists that Create
            // fills.
            CreatePollOptions(view, post, context1, parent, radioBtnList, radioViewList);
            UpdatePollOptions(view, post, context1, radioBtnList, radioViewList, parent);
            CreatePostOptions(renderer, caller, postOptions, context1, post);
            return view;
        }

        /// <summary>
        /// Builds a video row. When a playable URL is stored under the post's resource key, tapping
        /// the preview opens VideoPlayerActivity at position 0, and a thumbnail is loaded in the
        /// background. On tablets the media container is made taller.
        /// </summary>
        public static View CreateVideoPost(PageRenderer renderer, Context context1, ViewGroup parent, Post post, int position, string caller)
        {
            View view = (View)LayoutInflater.From(((View)parent).Context).Inflate(Resource.Layout.postvideo, parent, false);
            ImageViewAsync userImage = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.userimage);
            TextView userName = (TextView)view.FindViewById<TextView>(Resource.Id.userName);
            TextView creationDate = (TextView)view.FindViewById<TextView>(Resource.Id.creationDate);
            ImageView videoPreview = (ImageView)view.FindViewById<ImageView>(Resource.Id.videoPreview);
            RelativeLayout videoLayout = (RelativeLayout)view.FindViewById<RelativeLayout>(Resource.Id.view_container);
            ImageView playbackControl = (ImageView)view.FindViewById<ImageView>(Resource.Id.videoPlayBackButton);
            ImageViewAsync postOptions = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.postOptions);
            TextView rightAns = (TextView)view.FindViewById<TextView>(Resource.Id.rightAns);
            // The badge text is always set. Only its visibility depends on the post's type and its
            // correct-answer flag.
            rightAns.Text = CaptivatePrime.Resources.Strings.RightAnswerLabel;
            // The right-answer badge shows only on comment posts marked correct, and is explicitly
            // hidden otherwise.
            if (post.Type.Equals("comment") && post.IsCorrectAnswer)
            {
                rightAns.Visibility = ViewStates.Visible;
            }
            else
            {
                rightAns.Visibility = ViewStates.Gone;
            }

            if (caller == AndroidUtils.HEADER)
            {
                postOptions.Visibility = ViewStates.Gone;
            }

            if (Device.Idiom == TargetIdiom.Tablet)
            {
                // On tablets, the media container takes a larger height from a dimension resource.
                videoLayout.LayoutParameters.Height = (int)context1.Resources.GetDimension(Resource.Dimension.LargeNonVideoImageContainerHeight);
            }

            // One intent is created per row and reused by every tap on the preview. Each tap puts
            // the same extras again, which replace the earlier values, so repeated taps send the
            // same URL and start position.
            var intent = new Intent(context1, typeof(VideoPlayerActivity));
            // The caption view is filled and made visible only when there is text. Otherwise it
            // keeps whatever visibility the layout gives it.
            if (!string.IsNullOrEmpty(post.Text))
            {
                TextView postText = (TextView)view.FindViewById<TextView>(Resource.Id.videoPostText);
                postText.Text = post.Text;
                AddClickableLinks(postText);
                postText.Visibility = ViewStates.Visible;
            }
            // The holder groups the preview, its container and the playback control, so the tap
            // and thumbnail callbacks below can reach them through one object.
            view.Tag = new PostVideoHolder { UserImage = userImage, UserName = userName, CreationDate = creationDate, VideoPreview = videoPreview, VideoLayout = videoLayout, PlaybackControl = playbackControl, ControlShouldHide = false };
            var holder = (PostVideoHolder)view.Tag;

            if (post.CreatedBy.AvatarUrl != null)
            {
                if (!post.CreatedBy.AvatarUrl.Contains(".svg"))
                {
                    ImageService.Instance.LoadUrl(post.CreatedBy.AvatarUrl)
                        .Retry(3, 200)
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Transform(new CircleTransformation())
                        .Into(holder.UserImage);
                }
                else
                {
                    ImageService.Instance.LoadCompiledResource("user")
                        .Transform(new CircleTransformation())
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Into(holder.UserImage);
                }
            }

            holder.UserName.Text = post.CreatedBy.Name;
            holder.CreationDate.Text = LocalizeDateString(post);

            // Media is shown only when its playable URL is already cached under the resource key.
            // Otherwise the preview has no tap handler and no thumbnail.
            if (Helper.Instance.objectStore.ContainsKey(post.Resource.Data))
            {
                // The stored value is turned into a string with ToString, so whatever is stored
                // under this key must return the playable URL from ToString.
                string src = Helper.Instance.objectStore[post.Resource.Data].ToString();
                // src is read once here and captured by the handler. A tap plays the URL that was
                // stored when the row was built, even if the stored entry changes later.
                holder.VideoPreview.Click += (a, b) =>
                {
                    intent.PutExtra("url", src);
                    intent.PutExtra("SeekPosition", 0);
                    // NewTask is added on API 23 and below and on 28 and above, but not on 24 to
                    // 27. The start call uses the application context, which normally needs this
                    // flag on those versions.
                    if (Build.VERSION.SdkInt <= BuildVersionCodes.M || Build.VERSION.SdkInt > BuildVersionCodes.OMr1)
                    {
                        intent.SetFlags(ActivityFlags.NewTask);
                    }
                    Android.App.Application.Context.StartActivity(intent);
                };

                try
                {
                    // The thumbnail URL sits under the resource key plus "_thumbnail". If that
                    // entry is missing, the indexer throws and the outer catch skips loading any
                    // preview.
                    string url = Helper.Instance.objectStore[post.Resource.Data + "_thumbnail"].ToString();
                    // The background task is started and not awaited. The method returns the view
                    // right away, and the preview bitmap arrives later on the main thread.
                    Task.Run(async () =>
                    {
                        try
                        {
                            // The frame taken from the video is tried first, and the cached
                            // thumbnail URL is used only when that gives nothing. Bitmaps are set
                            // back on the main thread.
                            Bitmap bm = AndroidUtils.RetriveThumbnailFromVideo(src);
                            if (bm != null)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    holder.VideoPreview.SetImageBitmap(bm);
                                });
                            }
                            else
                            {
                                // This fallback asks GetImageBitmap for the cached thumbnail URL
                                // with false as the second argument, while the image row relies on
                                // that method's default.
                                Bitmap bmp = await AndroidUtils.GetImageBitmap(url, false);
                                if (bmp != null)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        holder.VideoPreview.SetImageBitmap(bmp);
                                    });
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // Failures inside the background task are only logged. The preview
                            // then stays empty, but its tap handler still works.
                            Debug.WriteLine(ex.StackTrace);
                        }
                    });
                }
                catch(Exception ex)
                {
                    // This catch is reached mainly when the thumbnail key is missing. The tap
                    // handler attached above stays in place, so the media still plays even without
                    // a preview image.
                    Debug.WriteLine(ex.StackTrace);
                }

            }
            CreatePostOptions(renderer, caller, postOptions, context1, post);
            return view;
        }

        /// <summary>
        /// Builds an audio row. It follows the steps of the video row, but no thumbnail is loaded
        /// and there is no tablet resize. The preview only gets a tap handler that opens
        /// AudioPlayerActivity with the stored URL.
        /// </summary>
        public static View CreateAudioPost(PageRenderer renderer, Context context1, ViewGroup parent, Post post, int position, string caller)
        {
            View view = (View)LayoutInflater.From(((View)parent).Context).Inflate(Resource.Layout.postaudio, parent, false);
            ImageViewAsync userImage = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.userimage);
            TextView userName = (TextView)view.FindViewById<TextView>(Resource.Id.userName);
            TextView creationDate = (TextView)view.FindViewById<TextView>(Resource.Id.creationDate);
            ImageView audioPreview = (ImageView)view.FindViewById<ImageView>(Resource.Id.audioPreview);
            // The audio control container is kept in the holder's VideoLayout slot, the same field
            // name the video holder uses for its container.
            RelativeLayout videoLayout = (RelativeLayout)view.FindViewById<RelativeLayout>(Resource.Id.audioControl);
            ImageView playbackControl = (ImageView)view.FindViewById<ImageView>(Resource.Id.videoPlayBackButton);
            ImageViewAsync postOptions = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.postOptions);
            TextView rightAns = (TextView)view.FindViewById<TextView>(Resource.Id.rightAns);
            rightAns.Text = CaptivatePrime.Resources.Strings.RightAnswerLabel;
            if (post.Type.Equals("comment") && post.IsCorrectAnswer)
            {
                rightAns.Visibility = ViewStates.Visible;
            }
            else
            {
                rightAns.Visibility = ViewStates.Gone;
            }

            if (caller == AndroidUtils.HEADER)
            {
                postOptions.Visibility = ViewStates.Gone;
            }

            // As in the video row, one intent per row is reused by every tap on the audio preview.
            var intent = new Intent(context1, typeof(AudioPlayerActivity));
            if (!string.IsNullOrEmpty(post.Text))
            {
                TextView postText = (TextView)view.FindViewById<TextView>(Resource.Id.postTextTop);
                postText.Text = post.Text;
                AddClickableLinks(postText);
                postText.Visibility = ViewStates.Visible;
            }
            view.Tag = new PostAudioHolder { UserImage = userImage, UserName = userName, CreationDate = creationDate, AudioPreview = audioPreview, VideoLayout = videoLayout, PlaybackControl = playbackControl, ControlShouldHide = false };
            var holder = (PostAudioHolder)view.Tag;

            if (post.CreatedBy.AvatarUrl != null)
            {
                if (!post.CreatedBy.AvatarUrl.Contains(".svg"))
                {
                    ImageService.Instance.LoadUrl(post.CreatedBy.AvatarUrl)
                        .Retry(3, 200)
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Transform(new CircleTransformation())
                        .Into(holder.UserImage);
                }
                else
                {
                    ImageService.Instance.LoadCompiledResource("user")
                        .Transform(new CircleTransformation())
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Into(holder.UserImage);
                }
            }

            holder.UserName.Text = post.CreatedBy.Name;
            holder.CreationDate.Text = LocalizeDateString(post);

            // Without a stored playable URL under the resource key, the audio preview gets no tap
            // handler, and tapping it does nothing.
            if (Helper.Instance.objectStore.ContainsKey(post.Resource.Data))
            {
                string src = Helper.Instance.objectStore[post.Resource.Data].ToString();
                holder.AudioPreview.Click += (a, b) =>
                {
                    intent.PutExtra("url", src);
                    intent.PutExtra("SeekPosition", 0);
                    if (Build.VERSION.SdkInt <= BuildVersionCodes.M || Build.VERSION.SdkInt > BuildVersionCodes.OMr1)
                    {
                        intent.SetFlags(ActivityFlags.NewTask);
                    }
                    Android.App.Application.Context.StartActivity(intent);
                };
            }
            CreatePostOptions(renderer, caller, postOptions, context1, post);
            return view;
        }

        /// <summary>
        /// Builds a question row: the author header, the question text with clickable links, and an
        /// answered or unanswered icon. Unlike the media rows, it has no right-answer badge and no
        /// optional caption.
        /// </summary>
        public static View CreateQuestionPost(PageRenderer renderer, Context context1, ViewGroup parent, Post post, int position, string caller)
        {
            View view = (View)LayoutInflater.From(((View)parent).Context).Inflate(Resource.Layout.questions, parent, false);
            ImageViewAsync userImage = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.userimage);
            TextView userName = (TextView)view.FindViewById<TextView>(Resource.Id.userName);
            TextView creationDate = (TextView)view.FindViewById<TextView>(Resource.Id.creationDate);
            TextView questionText = (TextView)view.FindViewById<TextView>(Resource.Id.questiontxt);
            ImageViewAsync isAnswered = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.answeredtag);
            ImageViewAsync postOptions = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.postOptions);
            if (caller == AndroidUtils.HEADER)
            {
                postOptions.Visibility = ViewStates.Gone;
            }
            // Only the value true selects the answered icon. Any other value shows the unanswered
            // icon.
            if (post.IsAnswered == true)
            {
                isAnswered.SetImageResource(Resource.Drawable.answeredIcon);
            }
            else
            {
                isAnswered.SetImageResource(Resource.Drawable.unansweredIcon);
            }

            view.Tag = new PostQuestionHolder { UserImage = userImage, UserName = userName, CreationDate = creationDate, QuestionText = questionText };
            var holder = (PostQuestionHolder)view.Tag;

            if (post.CreatedBy.AvatarUrl != null)
            {
                if (!post.CreatedBy.AvatarUrl.Contains(".svg"))
                {
                    ImageService.Instance.LoadUrl(post.CreatedBy.AvatarUrl)
                        .Retry(3, 200)
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Transform(new CircleTransformation())
                        .Into(holder.UserImage);
                }
                else
                {
                    ImageService.Instance.LoadCompiledResource("user")
                        .Transform(new CircleTransformation())
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Into(holder.UserImage);
                }
            }

            holder.UserName.Text = post.CreatedBy.Name;
            holder.CreationDate.Text = LocalizeDateString(post);
            holder.QuestionText.Text = post.Text;
            AddClickableLinks(holder.QuestionText);
            CreatePostOptions(renderer, caller, postOptions, context1, post);
            return view;
        }

        /// <summary>
        /// Builds a link-preview row. The first URL found in the post text is looked up for preview
        /// data: title, description, provider and thumbnail. Tapping the card then opens that URL
        /// in WebViewActivity, either as a full preview or as a plain visit-page fallback.
        /// </summary>
        public static View CreateUrlPost(PageRenderer renderer, Context context1, ViewGroup parent, Post post, int position, string caller)
        {
            View view = (View)LayoutInflater.From(((View)parent).Context).Inflate(Resource.Layout.posturl, parent, false);
            ImageViewAsync userImage = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.userimage);
            TextView userName = (TextView)view.FindViewById<TextView>(Resource.Id.userName);
            TextView creationDate = (TextView)view.FindViewById<TextView>(Resource.Id.creationDate);
            ImageViewAsync postImage = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.postImage);
            TextView postTitle = (TextView)view.FindViewById<TextView>(Resource.Id.postTitle);
            TextView postDescription = (TextView)view.FindViewById<TextView>(Resource.Id.postDescription);
            TextView postProvider = (TextView)view.FindViewById<TextView>(Resource.Id.postProvider);
            TextView visitPage = (TextView)view.FindViewById<TextView>(Resource.Id.visitPage);
            RelativeLayout postBorder = view.FindViewById<RelativeLayout>(Resource.Id.postBorder);
            ImageView noImgAvailable = (ImageView)view.FindViewById<ImageView>(Resource.Id.post_no_img_icon);
            ImageViewAsync postOptions = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.postOptions);
            TextView rightAns = (TextView)view.FindViewById<TextView>(Resource.Id.rightAns);
            rightAns.Text = CaptivatePrime.Resources.Strings.RightAnswerLabel;
            if (post.Type.Equals("comment") && post.IsCorrectAnswer)
            {
                rightAns.Visibility = ViewStates.Visible;
            }
            else
            {
                rightAns.Visibility = ViewStates.Gone;
            }

            if (caller == AndroidUtils.HEADER)
            {
                postOptions.Visibility = ViewStates.Gone;
            }

            // The same post text is shown as the caption and is also the text searched for a URL
            // below.
            if (!string.IsNullOrEmpty(post.Text))
            {
                TextView postText = (TextView)view.FindViewById<TextView>(Resource.Id.posttxt);
                postText.Text = post.Text;
                AddClickableLinks(postText);
                postText.Visibility = ViewStates.Visible;
            }

            view.Tag = new PostUrlHolder { UserImage = userImage, UserName = userName, CreationDate = creationDate, PostImage = postImage, PostTitle = postTitle, PostDescription = postDescription, PostProvider = postProvider, VisitPage = visitPage };
            var holder = (PostUrlHolder)view.Tag;

            if (post.CreatedBy.AvatarUrl != null)
            {
                if (!post.CreatedBy.AvatarUrl.Contains(".svg"))
                {
                    ImageService.Instance.LoadUrl(post.CreatedBy.AvatarUrl)
                        .Retry(3, 200)
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Transform(new CircleTransformation())
                        .Into(holder.UserImage);
                }
                else
                {
                    ImageService.Instance.LoadCompiledResource("user")
                        .Transform(new CircleTransformation())
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Into(holder.UserImage);
                }
            }

            holder.UserName.Text = post.CreatedBy.Name;
            holder.CreationDate.Text = LocalizeDateString(post);

            // The platform service picks the first URL in the text. When it returns null or empty,
            // the whole preview block is skipped: the title, description and provider stay empty
            // and the card gets no tap handler.
            IPlatformServices servicesObj = DependencyService.Get<IPlatformServices>(DependencyFetchTarget.GlobalInstance);
            var result = servicesObj.DetectFirstPostUrl(post.Text);
            if (!string.IsNullOrEmpty(result))
            {
                var url = result;
                JToken json;
                // A preview cached under the URL is reused. Otherwise the fetch runs on the pool
                // and this thread blocks on .Result until it finishes. A failed fetch gives an
                // empty preview, which shows the "visit page" card.
                if (Helper.Instance.objectStore.ContainsKey(url))
                {
                    // The stored object is cast straight to JToken, so anything stored under a URL
                    // key must be a JSON token.
                    json = (JToken)Helper.Instance.objectStore[url];
                }
                else
                {
                    try
                    {
                        // The fetch delegate is FetchFunctions.GetIframelyData with the URL
                        // already applied through Partial. Because the await runs inside Task.Run,
                        // its continuation does not need this thread, which is blocked on .Result
                        // until the fetch ends. A failure arrives wrapped in an AggregateException
                        // and is caught below.
                        json = Task.Run(async () => { return await DataStore.Instance.GetIframelyData(url, new Func<string, Task<HttpResponseMessage>>(FetchFunctions.GetIframelyData).Partial(url)); }).Result;
                    }
                    catch (Exception)
                    {
                        // An empty JObject returns null for every key below. So no thumbnail is
                        // loaded, the title is empty, and the fallback card is chosen.
                        json = new JObject();
                    }
                }



                // A missing thumbnail, or a missing or empty title, switches the card to a plain
                // "visit page" fallback.
                if (json["thumbnail_url"] != null)
                {
                    // The link thumbnail gets the same retry and downsampling as the avatars, but
                    // no circle crop.
                    ImageService.Instance.LoadUrl((string)json["thumbnail_url"])
                        .Retry(3, 200)
                        .DownSample(width: holder.PostImage.Width, height: holder.PostImage.Height)
                        .Into(holder.PostImage);
                }

                // Casting a missing key to string gives null, so absent preview fields leave these
                // views without text.
                holder.PostTitle.Text = (string)json["title"];
                holder.PostDescription.Text = (string)json["description"];
                holder.PostProvider.Text = (string)json["provider_name"];

                // Exactly one click handler is attached to postBorder: either from ShowVisitPage
                // or from the else branch. Both track the same events and open the same web view.
                if (string.IsNullOrEmpty(holder.PostTitle.Text) || json["thumbnail_url"] == null)
                {
                    noImgAvailable.Visibility = ViewStates.Visible;
                    ShowVisitPage(holder, url, postBorder);
                }
                else
                { 
                    noImgAvailable.Visibility = ViewStates.Gone;
                    postBorder.Click += (a, b) =>
                    {
                        // On every tap, the play and consumed events are tracked before the web
                        // view starts, with the content type "Url".
                        IPlatformServices platformServices = DependencyService.Get<IPlatformServices>(DependencyFetchTarget.GlobalInstance);
                        platformServices.trackState1("SocialContentPlayed", null);

                        Dictionary<string, string> data = new Dictionary<string, string>();
                        data.Add("PlayedSocialContentType", "Url");
                        platformServices.trackAction1("SocialContentConsumed", data);

                        // This intent is built with context1, while ShowVisitPage builds its
                        // intent with the application context. In both cases the intent is started
                        // through the application context.
                        Intent webIntent = new Intent(context1, typeof(WebViewActivity));
                        webIntent.PutExtra("url", url);
                        if (Build.VERSION.SdkInt <= BuildVersionCodes.M || Build.VERSION.SdkInt > BuildVersionCodes.OMr1)
                        {
                            webIntent.SetFlags(ActivityFlags.NewTask);
                        }
                        Android.App.Application.Context.StartActivity(webIntent);
                    };
                }
            }

            CreatePostOptions(renderer, caller, postOptions, context1, post);
            return view;
        }

        /// <summary>
        /// Builds an image row. The image is decoded in the background from post.Resource.Data
        /// while a spinner is shown. Once the image has loaded, a tap opens it in a full-screen
        /// modal page.
        /// </summary>
        public static View CreateImagePost(PageRenderer renderer, Context context1, ViewGroup parent, Post post, int position, string caller)
        {
            View view = (View)LayoutInflater.From(((View)parent).Context).Inflate(Resource.Layout.postimage, parent, false);
            ImageViewAsync userImage = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.userimage);
            TextView userName = (TextView)view.FindViewById<TextView>(Resource.Id.userName);
            TextView creationDate = (TextView)view.FindViewById<TextView>(Resource.Id.creationDate);
            ImageView postImage = (ImageView)view.FindViewById<ImageView>(Resource.Id.imagepost);
            ImageViewAsync postOptions = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.postOptions);
            RelativeLayout postImgContainer = view.FindViewById<RelativeLayout>(Resource.Id.postImageContainer);
            ProgressBar spinner = view.FindViewById<ProgressBar>(Resource.Id.view_spinner);
            TextView rightAns = (TextView)view.FindViewById<TextView>(Resource.Id.rightAns);
            rightAns.Text = CaptivatePrime.Resources.Strings.RightAnswerLabel;
            if (post.Type.Equals("comment") && post.IsCorrectAnswer)
            {
                rightAns.Visibility = ViewStates.Visible;
            }
            else
            {
                rightAns.Visibility = ViewStates.Gone;
            }

            if (caller == AndroidUtils.HEADER)
            {
                postOptions.Visibility = ViewStates.Gone;
            }

            if (Device.Idiom == TargetIdiom.Tablet)
            {
                postImgContainer.LayoutParameters.Height = (int)context1.Resources.GetDimension(Resource.Dimension.LargeNonVideoImageContainerHeight);
            }

            if (!string.IsNullOrEmpty(post.Text))
            {
                TextView postText = (TextView)view.FindViewById<TextView>(Resource.Id.imagepostTxt);
                postText.Text = post.Text;
                AddClickableLinks(postText);
                postText.Visibility = ViewStates.Visible;
            }
            // This holder keeps only the header views and the image, and the async callback and
            // the tap handler both reach the image through it.
            view.Tag = new PostImageHolder { UserImage = userImage, UserName = userName, CreationDate = creationDate, PostImage = postImage };
            var holder = (PostImageHolder)view.Tag;

            if (post.CreatedBy.AvatarUrl != null)
            {
                if (!post.CreatedBy.AvatarUrl.Contains(".svg"))
                {
                    ImageService.Instance.LoadUrl(post.CreatedBy.AvatarUrl)
                        .Retry(3, 200)
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Transform(new CircleTransformation())
                        .Into(holder.UserImage);
                }
                else
                {
                    ImageService.Instance.LoadCompiledResource("user")
                        .Transform(new CircleTransformation())
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Into(holder.UserImage);
                }
            }

            holder.UserName.Text = post.CreatedBy.Name;
            holder.CreationDate.Text = LocalizeDateString(post);
            // The image's "loaded" tag is set only after a decode succeeds. Until then, taps on
            // the image do nothing.
            if (post.Resource.Data != null)
            {
                // The task is started and not awaited, so the view is returned before the image
                // arrives. The lambda captures this row's own holder and spinner.
                Task.Run(async () =>
                {
                    try
                    {
                        Bitmap bmp = await AndroidUtils.GetImageBitmap(post.Resource.Data);
                        if (bmp != null)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                holder.PostImage.SetImageBitmap(bmp);
                                // The bitmap and the "loaded" tag are set in the same main-thread
                                // callback, and taps are handled on the main thread too. A tap
                                // therefore never sees "loaded" while the image is still missing.
                                holder.PostImage.Tag = "loaded";
                                spinner.Visibility = ViewStates.Gone;
                            });

                        }
                        // The spinner is hidden whether or not decoding gave a bitmap, so a failed
                        // load leaves an empty frame rather than a spinner that never stops.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            spinner.Visibility = ViewStates.Gone;
                        });
                    }
                    catch(Exception ex)
                    {
                        Debug.WriteLine(ex.StackTrace);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            spinner.Visibility = ViewStates.Gone;
                        });
                    }
                });
            }
            // The tap handler is attached even when Data is null. In that case the tag is never
            // set, so every tap returns at the first check.
            postImage.Click += (a, b) =>
            {
                if (holder.PostImage.Tag == null)
                {
                    return;
                }
                // Only the exact tag value "loaded" opens the viewer, and any other tag does
                // nothing.
                if ("loaded".Equals((string)holder.PostImage.Tag))
                {
                    // The navigation service is resolved from Splat's Locator on each tap, not
                    // once when the row is built.
                    var nav = Locator.CurrentMutable.GetService<INavigationService>();
                    Page currentModalPage = nav.GetCurrentModalPage();
                    // This stops a second full-screen viewer from being stacked when a tap repeats
                    // while one is already open.
                    if (currentModalPage != null && currentModalPage is FullScreenImage) return;
                    // PushModalAsync is not awaited, so the handler returns before the page
                    // appears. The modal check above only sees a viewer once it is already on the
                    // modal stack.
                    nav.PushModalAsync(new FullScreenImageViewModel(post.Resource.Data));
                }
            };
            CreatePostOptions(renderer, caller, postOptions, context1, post);
            return view;
        }

        /// <summary>
        /// Builds a document row. mime is compared exactly with "PDF" and "IMAGE" and searched for
        /// "XLS", "PPT" and "DOC". Together these choose both the icon and what a tap does, and the
        /// file name is taken from the source URL.
        /// </summary>
        public static View CreateFilePost(PageRenderer renderer, Context context1, ViewGroup parent, Post post, int position, string caller, string mime)
        {
            View view = (View)LayoutInflater.From(((View)parent).Context).Inflate(Resource.Layout.postdocument, parent, false);
            ImageViewAsync userImage = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.userimage);
            TextView userName = (TextView)view.FindViewById<TextView>(Resource.Id.userName);
            TextView creationDate = (TextView)view.FindViewById<TextView>(Resource.Id.creationDate);
            TextView docName = (TextView)view.FindViewById<TextView>(Resource.Id.docName);
            ImageView docIcon = (ImageView)view.FindViewById<ImageView>(Resource.Id.docIcon);
            ImageViewAsync postOptions = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.postOptions);
            RelativeLayout postDoc = view.FindViewById<RelativeLayout>(Resource.Id.postDocument);
            TextView rightAns = (TextView)view.FindViewById<TextView>(Resource.Id.rightAns);
            rightAns.Text = CaptivatePrime.Resources.Strings.RightAnswerLabel;
            if (post.Type.Equals("comment") && post.IsCorrectAnswer)
            {
                rightAns.Visibility = ViewStates.Visible;
            }
            else
            {
                rightAns.Visibility = ViewStates.Gone;
            }

            if (caller == AndroidUtils.HEADER)
            {
                postOptions.Visibility = ViewStates.Gone;
            }

            if (!string.IsNullOrEmpty(post.Text))
            {
                TextView postText = (TextView)view.FindViewById<TextView>(Resource.Id.postTextDoc);
                postText.Text = post.Text;
                AddClickableLinks(postText);
                postText.Visibility = ViewStates.Visible;
            }
            view.Tag = new PostDocHolder { UserImage = userImage, UserName = userName, CreationDate = creationDate, DocName = docName };
            var holder = (PostDocHolder)view.Tag;

            if (post.CreatedBy.AvatarUrl != null)
            {
                if (!post.CreatedBy.AvatarUrl.Contains(".svg"))
                {
                    ImageService.Instance.LoadUrl(post.CreatedBy.AvatarUrl)
                        .Retry(3, 200)
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Transform(new CircleTransformation())
                        .Into(holder.UserImage);
                }
                else
                {
                    ImageService.Instance.LoadCompiledResource("user")
                        .Transform(new CircleTransformation())
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Into(holder.UserImage);
                }
            }

            holder.UserName.Text = post.CreatedBy.Name;
            holder.CreationDate.Text = LocalizeDateString(post);
            postDoc.Click += (a, b) =>
            {
                // The "IMAGE" type only shows a not-supported toast, and the open guard below is
                // never set.
                if (mime.Equals("IMAGE"))
                {
                    AndroidUtils.DisplayToast(CaptivatePrime.Resources.Strings.GIFNotSupported);
                    return;
                }

                // A shared static flag blocks a second document open while one is in progress. It
                // is set here and cleared elsewhere. If it is never cleared, documents stay
                // blocked.
                if (AndroidUtils.sIsStaticDocAlreadyOpened) return;
                AndroidUtils.sIsStaticDocAlreadyOpened = true;

                // The intent gets a data URI and MIME type only for PDF and the three Office tags.
                // For any other tag it has no data or type set.
                Intent intent = new Intent();
                // The PDF check is an exact match, but the others match by substring, so a type
                // containing several of these tags takes the first branch that matches: XLS, then
                // PPT, then DOC.
                if (mime.Equals("PDF"))
                {
                    // SourceUrl is parsed as a URI as it stands, with no check, and the same field
                    // is used below to derive the shown file name.
                    intent.SetDataAndType(Uri.Parse(post.Resource.SourceUrl), "application/pdf");
                }
                else
                {
                    if (mime.Contains("XLS"))
                    {
                        intent.SetDataAndType(Uri.Parse(post.Resource.SourceUrl), "application/vnd.ms-excel");
                    }
                    else if (mime.Contains("PPT"))
                    {
                        intent.SetDataAndType(Uri.Parse(post.Resource.SourceUrl), "application/vnd.ms-powerpoint");
                    }
                    else if (mime.Contains("DOC"))
                    {
                        intent.SetDataAndType(Uri.Parse(post.Resource.SourceUrl), "application/msword");
                    }
                }

                int sz = Android.App.Application.Context.PackageManager.QueryIntentActivities(intent, 0).Count;

                if (Build.VERSION.SdkInt <= BuildVersionCodes.M || Build.VERSION.SdkInt > BuildVersionCodes.OMr1)
                {
                    intent.SetFlags(ActivityFlags.NewTask);
                }

                // Tracking runs only for taps that get past the image check and the open guard,
                // with the content type "Document", before the page is pushed.
                IPlatformServices platformServices = DependencyService.Get<IPlatformServices>(DependencyFetchTarget.GlobalInstance);
                platformServices.trackState1("SocialContentPlayed", null);

                Dictionary<string, string> data = new Dictionary<string, string>();
                data.Add("PlayedSocialContentType", "Document");
                platformServices.trackAction1("SocialContentConsumed", data);

                // The document is shown by pushing a modal SocialWebpageViewModel built from
                // post.Resource.Data and true. The push is not awaited.
                var nav = Locator.CurrentMutable.GetService<INavigationService>();
                nav.PushModalAsync(new SocialWebpageViewModel(post.Resource.Data, true));
            };


            // The name is the text between the last '/' and a '?' that follows it. Example:
            // ".../docs/guide.pdf?sig=1" gives "guide.pdf". If there is no '?', or it comes before
            // the last '/', the name runs to the end of the string. If there is no '/',
            // lastSlashPos is -1 and the name starts at 0.
            int lastSlashPos = post.Resource.SourceUrl.LastIndexOf('/');
            int questionMarkPos = post.Resource.SourceUrl.LastIndexOf('?');
            if (questionMarkPos <= lastSlashPos)
            {
                questionMarkPos = post.Resource.SourceUrl.Length;
            }
            
            // The length argument is questionMarkPos - lastSlashPos - 1. It is never negative,
            // because questionMarkPos was forced past lastSlashPos above. A null SourceUrl throws
            // at LastIndexOf before this point.
            holder.DocName.Text = post.Resource.SourceUrl.Substring(lastSlashPos + 1, questionMarkPos - lastSlashPos - 1);
            holder.DocName.TextAlignment = TextAlignment.Center;
            // The icon choice uses the same order of checks as the tap handler, so a tag maps to
            // the same document type in both places. "IMAGE" and unknown tags get the default
            // icon.
            if (mime.Equals("PDF"))
            {
                docIcon.SetImageResource(Resource.Drawable.file_pdf_icon);
            }
            else if (mime.Contains("XLS"))
            {
                docIcon.SetImageResource(Resource.Drawable.file_xls_icon);
            }
            else if (mime.Contains("PPT"))
            {
                docIcon.SetImageResource(Resource.Drawable.file_ppt_icon);
            }
            else if (mime.Contains("DOC"))
            {
                docIcon.SetImageResource(Resource.Drawable.file_doc_icon);
            }
            else
            {
                docIcon.SetImageResource(Resource.Drawable.file_default_icon);
            }
            CreatePostOptions(renderer, caller, postOptions, context1, post);
            return view;
        }

        /// <summary>
        /// Builds a plain text row: the author header, the text with clickable links, and the
        /// right-answer badge for comments marked correct.
        /// </summary>
        public static View CreateTextPost(PageRenderer renderer, Context context1, ViewGroup parent, Post post, int position, string caller)
        {
            View view = (View)LayoutInflater.From(((View)parent).Context).Inflate(Resource.Layout.posttext, parent, false);
            ImageViewAsync userImage = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.userimage);
            TextView userName = (TextView)view.FindViewById<TextView>(Resource.Id.userName);
            TextView creationDate = (TextView)view.FindViewById<TextView>(Resource.Id.creationDate);
            TextView postText = (TextView)view.FindViewById<TextView>(Resource.Id.normaltext);
            ImageViewAsync postOptions = (ImageViewAsync)view.FindViewById<ImageViewAsync>(Resource.Id.postOptions);
            if (caller == AndroidUtils.HEADER)
            {
                postOptions.Visibility = ViewStates.Gone;
            }
            view.Tag = new PostTextHolder { UserImage = userImage, UserName = userName, CreationDate = creationDate, PostText = postText };
            TextView rightAnsTextPost = (TextView)view.FindViewById<TextView>(Resource.Id.rightAns);
            rightAnsTextPost.Text = CaptivatePrime.Resources.Strings.RightAnswerLabel;
            if (post.Type.Equals("comment") && post.IsCorrectAnswer)
            {
                rightAnsTextPost.Visibility = ViewStates.Visible;
            }
            else
            {
                rightAnsTextPost.Visibility = ViewStates.Gone;
            }
            var holder = (PostTextHolder)view.Tag;

            if (post.CreatedBy.AvatarUrl != null)
            {
                if (!post.CreatedBy.AvatarUrl.Contains(".svg"))
                {
                    ImageService.Instance.LoadUrl(post.CreatedBy.AvatarUrl)
                        .Retry(3, 200)
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Transform(new CircleTransformation())
                        .Into(holder.UserImage);
                }
                else
                {
                    ImageService.Instance.LoadCompiledResource("user")
                        .Transform(new CircleTransformation())
                        .DownSample(width: userImage.Width, height: userImage.Height)
                        .Into(holder.UserImage);
                }
            }

            holder.UserName.Text = post.CreatedBy.Name;
            holder.CreationDate.Text = LocalizeDateString(post);
            holder.PostText.Text = post.Text;
            AddClickableLinks(holder.PostText);
            CreatePostOptions(renderer, caller, postOptions, context1, post);
            return view;
        }
       
        #region Poll        

        /// <summary>
        /// Inflates one row per poll option into the radioButtonGroup container, in the order of
        /// the options array. Each row and its button are appended to the two lists, which must be
        /// empty on entry so that list positions match option numbers.
        /// </summary>
        static void CreatePollOptions(View view, Post post, Context context, ViewGroup parent, List<RadioButton> radioBtnList, List<RelativeLayout> radioViewList)
        {
            LinearLayout radioGroup = view.FindViewById<LinearLayout>(Resource.Id.radioButtonGroup);
            // OtherData is expected to hold the options as a JSON array. Its order sets the
            // 1-based option numbers used for votes and stats.
            List<PollOptions> options = JsonConvert.DeserializeObject<List<CaptivatePrime.Model.PollOptions>>(post.OtherData);
            Typeface font = Typeface.CreateFromAsset(context.Assets, "SourceSansPro-Regular.ttf");
            
            // The first state entry (not checked) is grey and the second (checked) is the link
            // blue also used in AddClickableLinks.
            ColorStateList states = new ColorStateList(new int[][] {
                        new[] { -Android.Resource.Attribute.StateChecked },  
                        new[] { Android.Resource.Attribute.StateChecked }    
                                }, new int[] {
                        Android.Graphics.Color.Rgb(153, 153, 153),
                        Android.Graphics.Color.Rgb(66, 131, 208)
                    });

            // These views are looked up again in UpdatePollOptions. The handlers here capture
            // these instances and check the submitted label's visibility to decide whether the
            // poll is locked.
            TextView submitted = view.FindViewById<TextView>(Resource.Id.submittedChoice);
            TextView submitChoice = view.FindViewById<TextView>(Resource.Id.submitPollChoice);
            // Submit stays hidden until an option is tapped, and the row handlers reveal it.
            submitChoice.Visibility = ViewStates.Gone;
            
            foreach (PollOptions poll in options)
            {
                // Each row is inflated with parent only for layout parameters. It is not attached
                // to parent; it is added to the radio group further down.
                RelativeLayout relativeLt = (RelativeLayout)LayoutInflater.From(((View)parent).Context).Inflate(Resource.Layout.poll_row_item, parent, false);
                RadioButton radiobtn = relativeLt.FindViewById<RadioButton>(Resource.Id.radioButton);
                // All option buttons share one ColorStateList, so the tint switches to blue when a
                // button is checked and back to grey when it is cleared.
                radiobtn.ButtonTintList = states;
                radiobtn.Text = poll.Text;
                
                relativeLt.Click += (a, b) =>
                {
                    // Once the submitted label is showing, the options are locked. The tap is
                    // ignored, because a tap on the row does not toggle the button's state.
                    if (submitted.Visibility == ViewStates.Visible)
                    {
                        return;
                    }
                    // The buttons sit in separate row layouts instead of a RadioGroup, so
                    // exclusive selection is kept by hand through the shared list.
                    foreach (RadioButton rdoBtn in radioBtnList)
                    {
                        rdoBtn.Checked = false;
                    }
                    // All buttons are cleared first and then the tapped one is checked, so exactly
                    // one option is selected when submit appears.
                    radiobtn.Checked = true;
                    submitChoice.Visibility = ViewStates.Visible;
                };
                // The button handles its own clicks too, because a tap on the button does not
                // reach the row's click handler. Both handlers must keep the same rules.
                radiobtn.Click += (a, b) =>
                {
                    if (submitted.Visibility == ViewStates.Visible)
                    {
                        // A tap on the button checks it before this handler runs. Unchecking it
                        // again keeps a submitted poll showing only the recorded choice.
                        radiobtn.Checked = false;
                        return;
                    }
                    foreach (RadioButton rdoBtn in radioBtnList)
                    {
                        rdoBtn.Checked = false;
                    }
                    radiobtn.Checked = true;
                    submitChoice.Visibility = ViewStates.Visible;
                };

                // Row and button are added in the same step, which keeps both lists the same
                // length and in the same order as the options.
                radioGroup.AddView(relativeLt);
                radioViewList.Add(relativeLt);
                radioBtnList.Add(radiobtn);
            }
        }

        /// <summary>
        /// Shows either the results state (submitted label, the user's choice checked, a bar and a
        /// percentage for each option) or the voting state, where submit gets its handler. The
        /// state is chosen by whether the post carries the user's vote. The method runs once when
        /// the row is built and again after a successful vote.
        /// </summary>
        static void UpdatePollOptions(View view, Post post, Context context, List<RadioButton> radioBtnList, List<RelativeLayout> radioViewList, ViewGroup parent)
        {
            TextView submitted = view.FindViewById<TextView>(Resource.Id.submittedChoice);
            TextView submitChoice = view.FindViewById<TextView>(Resource.Id.submitPollChoice);
            // A poll counts as voted only when the user's own vote carries a creation date.
            // Otherwise the submit path below is wired.
            if (post.MyPoll != null && post.MyPoll.DateCreated != null)
            {
                // Making the submitted label visible is also the signal that the row and button
                // handlers in CreatePollOptions use to lock the options.
                submitted.Text = CaptivatePrime.Resources.Strings.SubmittedChoice;
                submitted.Visibility = ViewStates.Visible;
                submitChoice.Visibility = ViewStates.Gone;
                // OptionId is 1-based, so option 1 maps to index 0. A value of zero or beyond the
                // option count throws here.
                radioBtnList[post.MyPoll.OptionId - 1].Checked = true;
                string pollStats = post.PollStats;
                // PollStats must be a JSON object that maps option numbers to vote counts, both as
                // strings. A count that is not a number makes Convert.ToInt32 throw.
                Dictionary<string, string> dicPollStats = JsonConvert.DeserializeObject<Dictionary<string, string>>(pollStats);
                int totalSum = 0;
                // totalSum is the sum of all entries and is the divisor for both the bar width and
                // the percentage. Example: counts 30, 60 and 30 give 120.
                foreach (KeyValuePair<string, string> entry in dicPollStats)
                {
                    totalSum += Convert.ToInt32(entry.Value);
                }

                // Rows are walked by index, so i + 1 is the option number used as the stats key
                // for row i.
                for (int i = 0; i < radioViewList.Count; i++)
                {
                    View v = (View)radioViewList[i];
                    RadioButton r = v.FindViewById<RadioButton>(Resource.Id.radioButton);
                    View progBar = v.FindViewById<View>(Resource.Id.pollProgressBar);
                    TextView progStat = v.FindViewById<TextView>(Resource.Id.pollStats);

                    int pollValue = 0;
                    // Stats keys are 1-based option positions as strings, matching the order of
                    // radioViewList. Only options that have an entry get a bar and a disabled
                    // button; the others stay enabled and show 0%.
                    if (dicPollStats.ContainsKey((i + 1).ToString()))
                    {
                        pollValue = Convert.ToInt32(dicPollStats[(i + 1).ToString()]);
                        ViewGroup.LayoutParams lp = progBar.LayoutParameters;
                        int width = lp.Width;
                        float scale = context.Resources.DisplayMetrics.Density;
                        // Bar width is the parent width minus a 135dp reserve (converted to
                        // pixels, +0.5 to round), scaled by this option's share of all votes.
                        // Example: parent 1080px, density 3 gives 1080 - 405 = 675px; 30 of 120
                        // votes gives 168px.
                        lp.Width = (int)(((parent).Width - (int)(135 * scale + 0.5f)) * (pollValue / (totalSum * 1.0)));
                        progBar.LayoutParameters = lp;
                        progBar.Visibility = ViewStates.Visible;
                        r.Enabled = false;
                    }
                    // The percentage is rounded to a whole number, so the shown values need not
                    // add up to 100. An option missing from the stats shows 0%. If totalSum is 0
                    // the division is 0/0, NaN, and the text shows that instead of a number.
                    progStat.Text = Math.Round((pollValue / (totalSum * 1.0)) * 100) + "%";
                    progStat.Visibility = ViewStates.Visible;
                }
            }
            else
            {
                submitChoice.Text = CaptivatePrime.Resources.Strings.SubmitChoice;
                submitChoice.Visibility = ViewStates.Gone;
                submitted.Visibility = ViewStates.Gone;
                // This handler is attached only when the poll has not been voted. After a vote,
                // SubmitPollChoice calls back into this method with the refreshed post, which
                // takes the results branch instead.
                submitChoice.Click += (a, b) =>
                {
                    // The handler captures the post as it was when the row was built.
                    // SubmitPollChoice uses its Id and passes the refetched post on.
                    SubmitPollChoice(view, post, context, radioBtnList, radioViewList, parent);
                };
            }
        }

        /// <summary>
        /// async void, started from the submit tap without being awaited. Exceptions on the request
        /// path are caught inside and shown as a toast instead of reaching the caller.
        /// </summary>
        static async void SubmitPollChoice(View view, Post post, Context context, List<RadioButton> radioBtnList, List<RelativeLayout> radioViewList, ViewGroup parent)
        {
            string selectedOption = null;
            // The scan stops at the first checked button, and IndexOf turns that button back into
            // its list position.
            foreach (RadioButton radioButton in radioBtnList)
            {
                if (radioButton.Checked)
                {
                    // The vote value is the 1-based position of the first checked button, the same
                    // numbering used by the poll stats keys and MyPoll.OptionId.
                    selectedOption = (radioBtnList.IndexOf(radioButton) + 1).ToString();
                    break;
                }
            }

            // With nothing checked, tapping submit does nothing and sends no request.
            if (!string.IsNullOrEmpty(selectedOption))
            {
                try
                {
                    IPlatformServices platfromServices = DependencyService.Get<IPlatformServices>(DependencyFetchTarget.GlobalInstance);
                    // SocialContentPlayed is tracked before the request is sent, so it is recorded
                    // even when the vote fails.
                    platfromServices.trackState1("SocialContentPlayed", null);

                    // The vote is sent with the post id, the 1-based option number as a string and
                    // the header value from Authorize.Instance.
                    var responseMsg = await Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.SubmitPollVote(post.Id, selectedOption, Authorize.Instance.getAuthForHeader());
                    // A non-success status throws here, so the consumed event is not tracked, the
                    // post is not refetched, and the user sees the retry toast.
                    responseMsg.EnsureSuccessStatusCode();

                    // SocialContentConsumed, with the content type "poll", is tracked only after
                    // the server returns a success status.
                    Dictionary<string, string> data = new Dictionary<string, string>();
                    data.Add("PlayedSocialContentType", "poll");
                    platfromServices.trackAction1("SocialContentConsumed", data);

                    // The post is fetched again, from the server and not the cache, so the results
                    // come from the server's vote counts, not a local guess.
                    Post pollResponse = await DataStore.Instance.GetObjectAndUpdate<Post>("/posts/" + post.Id, new Func<string, System.Threading.CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetPost).Partial(post.Id, Helper.Instance.TokenSource.Token), false);

                    // This runs after an await. It relies on the continuation resuming on the UI
                    // thread that started the tap handler, because it changes views.
                    UpdatePollOptions(view, pollResponse, context, radioBtnList, radioViewList, parent);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.StackTrace);
                    // Every failure shows the same retry toast: the request, the status check, the
                    // refetch or the view update. The submit handler stays attached, so the user
                    // can tap again.
                    AndroidUtils.DisplayToast(CaptivatePrime.Resources.Strings.InternetTryAgain);
                }
            }
        }
        #endregion

        #region  common methods

        /// <summary>
        /// Turns web URLs in the view's current text into CustomURLSpan links, makes them tappable
        /// and colors them. Callers must set Text first. Null or empty text leaves the view
        /// unchanged.
        /// </summary>
        static void AddClickableLinks(TextView view)
        {
            string hashTag = view.Text;
            if (string.IsNullOrEmpty(hashTag))
            {
                return;
            }

            // Linkify finds web URLs, and each URLSpan is swapped for a CustomURLSpan over the
            // same range, so link taps go through that class.
            SpannableString spannableString = new SpannableString(hashTag);
            Linkify.AddLinks(spannableString, MatchOptions.WebUrls );

            // The spans are collected over the whole string, from 0 to its length, so every
            // URLSpan that Linkify added is found.
            Java.Lang.Object[] itemsUrlSpan = spannableString.GetSpans(0, spannableString.Length(), Java.Lang.Class.FromType(typeof(URLSpan)));
            for (int i = 0; i < itemsUrlSpan.Length; i++)
            {
                int start = spannableString.GetSpanStart(itemsUrlSpan[i]);
                int end = spannableString.GetSpanEnd(itemsUrlSpan[i]);
                // Start and end are read before RemoveSpan because a detached span no longer has a
                // position, and GetSpanStart would then return -1.
                spannableString.RemoveSpan(itemsUrlSpan[i]);
                // ExclusiveExclusive keeps the new span from growing when text is inserted at
                // either of its edges.
                spannableString.SetSpan(new CustomURLSpan(((URLSpan)itemsUrlSpan[i]).URL), start, end, SpanTypes.ExclusiveExclusive);
            }

            // A LinkMovementMethod is needed for taps on spans to fire. The text is set as
            // Spannable so the spans are kept.
            view.MovementMethod = LinkMovementMethod.Instance;
            view.SetText(spannableString, TextView.BufferType.Spannable);
            view.SetLinkTextColor(Android.Graphics.Color.Rgb(66, 131, 208));
        }
        /// <summary>
        /// Switches a URL card to its fallback. The preview fields become Invisible, which keeps
        /// their layout space, and the visit-page text is shown. A tap on the card tracks the play
        /// and opens the URL in WebViewActivity.
        /// </summary>
        static void ShowVisitPage(PostUrlHolder holder, string url, RelativeLayout postBorder)
        {
            holder.PostTitle.Visibility = ViewStates.Invisible;
            holder.PostDescription.Visibility = ViewStates.Invisible;
            holder.PostProvider.Visibility = ViewStates.Invisible;
            holder.PostImage.Visibility = ViewStates.Invisible;
            holder.VisitPage.Visibility = ViewStates.Visible;
            // The text is the no-preview line, a line break, and then the click-here and
            // visit-page strings joined with no separator between them.
            holder.VisitPage.Text = CaptivatePrime.Resources.Strings.NoPreviewAvailable + "\n" + CaptivatePrime.Resources.Strings.Clickhere
                    + CaptivatePrime.Resources.Strings.VisitPage;
            postBorder.Click += (a, b) =>
            {
                IPlatformServices platformServices = DependencyService.Get<IPlatformServices>(DependencyFetchTarget.GlobalInstance);
                platformServices.trackState1("SocialContentPlayed", null);

                Dictionary<string, string> data = new Dictionary<string, string>();
                data.Add("PlayedSocialContentType", "Url");
                platformServices.trackAction1("SocialContentConsumed", data);

                Intent webIntent = new Intent(Android.App.Application.Context, typeof(WebViewActivity));
                webIntent.PutExtra("url", url);
                if (Build.VERSION.SdkInt <= BuildVersionCodes.M || Build.VERSION.SdkInt > BuildVersionCodes.OMr1)
                {
                    webIntent.SetFlags(ActivityFlags.NewTask);
                }
                Android.App.Application.Context.StartActivity(webIntent);
            };
        }

        /// <summary>
        /// The menu depends on caller. Any caller other than POST, COMMENT or REPLY, HEADER
        /// included, gets no action.
        /// </summary>
        static void CreatePostOptions(PageRenderer renderer, string caller, ImageViewAsync postOptions, Context context, Post post)
        {
            // caller is captured and compared on each tap, so one method serves post, comment and
            // reply rows. Only the comment and reply menus are given the renderer.
            postOptions.Click += (a, b) =>
            {
                if (caller == AndroidUtils.POST)
                {
                    AndroidUtils.CreatePostOptions(post);
                }
                else if (caller == AndroidUtils.COMMENT)
                {
                    AndroidUtils.CreateCommentOptions(renderer, post);
                }
                else if (caller == AndroidUtils.REPLY)
                {
                    AndroidUtils.CreateReplyOptions(renderer, post);
                }
            };
        }

        /// <summary>
        /// DateCreated must be exactly "MM/dd/yyyy HH:mm:ss" in invariant form, or ParseExact
        /// throws. Example: "03/07/2021 14:05:00" gives "Mar 07, 2021" in an English culture.
        /// </summary>
        static string LocalizeDateString(Post p)
        {
            // A null post or a null date gives an empty string instead of an exception from
            // ParseExact.
            if (p == null || p.DateCreated == null) return String.Empty;
            // When a resource culture is set, month names follow it. Otherwise invariant English
            // names are used.
            if (Strings.Culture?.Name != null)
            {
                System.Diagnostics.Debug.WriteLine("PostCreationHelper", "CaptivatePrime.Resources.Strings.Culture = " + Strings.Culture);
                // A new CultureInfo is built from the culture name on each call. With the "MMM dd,
                // yyyy" pattern, only its month abbreviations show in the result.
                var cult = new System.Globalization.CultureInfo(Strings.Culture.Name);
                return System.DateTime.ParseExact(p.DateCreated, "MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture).ToString("MMM dd, yyyy", cult);
            }

            return System.DateTime.ParseExact(p.DateCreated, "MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture).ToString("MMM dd, yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Toggles playback and shows the icon for the next action. Returns true when playback has
        /// just started.
        /// </summary>
        static bool HandlePlaybackControl(VideoView videoView, ImageView playbackControl)
        {
            if (videoView.IsPlaying)
            {
                videoView.Pause();
                playbackControl.SetImageResource(Resource.Drawable.btn_play);
                return false;
            }
            else
            {
                videoView.Start();
                playbackControl.SetImageResource(Resource.Drawable.btn_pause);
                return true;
            }
        }
        #endregion 

        /// <summary>
        /// A MediaPlayer error listener. It derives from Java.Lang.Object so that Android can call
        /// it through the Java interface.
        /// </summary>
        public class VideoOnErrorListener : Java.Lang.Object, MediaPlayer.IOnErrorListener
        {

            /// <summary>
            /// Returning true marks the error as handled, so the media player does not go on to its
            /// default error handling.
            /// </summary>
            public bool OnError(MediaPlayer mp, [GeneratedEnum] MediaError what, int extra)
            {
                // what and extra are not read, so every error code and detail is handled the same
                // way.
                return true;
            }
        }
    }
}
