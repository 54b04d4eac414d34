/*
 * Plays the media URL passed in the intent extras full screen, in a VideoView with a
 * MediaController. The boolean extra audiobackGroundImage selects the audio layout; otherwise the
 * video layout is used. In both cases the url extra, when present, is set on the view, and
 * playback starts as soon as preparation finishes. The activity handles orientation changes itself
 * by adjusting the controller's bottom padding and the inner layout's right margin. A tap on the
 * layout briefly shows a button that closes the activity.
 */
using System;
using System.Text;
using Android.Net;
using Android.Widget;
using Android.OS;
using Android.Runtime;
using Android.Content;
using Android.Media;
using Android.App;
using Android.Content.PM;
using Android.Views;

namespace CaptivatePrime.Droid
{
    [Activity(Theme = "@android:style/Theme.Black.NoTitleBar.Fullscreen",
              ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class VideoPlayerActivity : Activity
    {
        /// <summary>
        /// Only one of these two views is assigned per launch, chosen by the audiobackGroundImage
        /// extra; the other stays null.
        /// </summary>
        VideoView videoView = null;
        VideoView audioView = null;
        ImageView fullScreen;
        RelativeLayout fullScreenLayout;
        RelativeLayout innerLayout;
        MediaController mediaController;
        /// <summary>
        /// Counts taps so that each hide timer can tell whether a newer tap has happened since it
        /// started.
        /// </summary>
        int taps = 0;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var extras = Intent.Extras;
            mediaController = new MediaController(this);
            // This is 45 dp converted to pixels; at a density of 2.0 it gives 90 px of bottom
            // padding, which is the portrait value.
            mediaController.SetPadding(0, 0, 0, (int)(45 * Resources.DisplayMetrics.Density));
            if (extras != null && extras.GetBoolean("audiobackGroundImage"))
            {
                SetContentView(Resource.Layout.activity_videoplayer_audio);
                audioView = (VideoView)FindViewById(Resource.Id.videoPlayer_audio);
                fullScreen = (ImageView)FindViewById(Resource.Id.fullscreen);
                fullScreenLayout = (RelativeLayout)FindViewById(Resource.Id.layout_video);
                innerLayout = (RelativeLayout)FindViewById(Resource.Id.inner_layout_video);
                mediaController.SetAnchorView(audioView);
                audioView.SetMediaController(mediaController);
                // Without a url extra no source or listeners are set, and nothing plays.
                if (extras != null && (string)extras.GetString("url", null) != null)
                {
                    audioView.SetVideoURI(Android.Net.Uri.Parse(extras.GetString("url")));
                    audioView.SetOnPreparedListener(new MyOnPreparedListener());
                    audioView.SetOnErrorListener(new MyOnErrorListener());
                }
            }
            else
            {
                SetContentView(Resource.Layout.activity_videoplayer);
                videoView = (VideoView)FindViewById(Resource.Id.videoPlayer);
                fullScreen = (ImageView)FindViewById(Resource.Id.fullscreen);
                fullScreenLayout = (RelativeLayout)FindViewById(Resource.Id.layout_video);
                innerLayout = (RelativeLayout)FindViewById(Resource.Id.inner_layout_video);
                mediaController.SetAnchorView(videoView);
                videoView.SetMediaController(mediaController);
                if (extras != null && (string)extras.GetString("url", null) != null)
                {
                    videoView.SetVideoURI(Android.Net.Uri.Parse(extras.GetString("url")));
                    videoView.SetOnPreparedListener(new MyOnPreparedListener());
                    videoView.SetOnErrorListener(new MyOnErrorListener());
                }
            }
            // A tap anywhere on the layout reveals the close button, and tapping that button
            // finishes the activity.
            fullScreenLayout.Click += FullScreenLayout_Click;
            fullScreen.Click += ExitFullScreen;
            fullScreen.Visibility = ViewStates.Gone;
            // OnConfigurationChanged does not run for the starting orientation, so a launch in
            // landscape applies the landscape values here.
            if (Resources.Configuration.Orientation == Android.Content.Res.Orientation.Landscape)
            {
                mediaController.SetPadding(0, 0, 0, 0);
                ((ViewGroup.MarginLayoutParams)innerLayout.LayoutParameters).RightMargin = (int)(50 * Resources.DisplayMetrics.Density);
                innerLayout.RequestLayout();
            }
        }
        /// <summary>
        /// Landscape removes the controller padding and adds a 50 dp right margin; portrait
        /// restores the 45 dp padding and removes the margin. Other orientation values change
        /// nothing. RequestLayout is needed because editing LayoutParameters in place does not
        /// trigger a new layout.
        /// </summary>
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            if (newConfig.Orientation == Android.Content.Res.Orientation.Landscape)
            {
                mediaController.SetPadding(0, 0, 0, 0);
                ((ViewGroup.MarginLayoutParams)innerLayout.LayoutParameters).RightMargin = (int)(50 * Resources.DisplayMetrics.Density);
                innerLayout.RequestLayout();
            }
            else if (newConfig.Orientation == Android.Content.Res.Orientation.Portrait)
            {
                mediaController.SetPadding(0, 0, 0, (int)(45 * Resources.DisplayMetrics.Density));
                ((ViewGroup.MarginLayoutParams)innerLayout.LayoutParameters).RightMargin = 0;
                innerLayout.RequestLayout();
            }
        }

        public void ExitFullScreen(object sender, EventArgs e)
        {
            Finish();
        }

        /// <summary>
        /// A tap on the layout shows the close button for 3 seconds; returning false makes the
        /// timer fire once, and only the timer from the latest tap hides the button.
        /// </summary>
        void FullScreenLayout_Click(object sender, EventArgs e)
        {
            fullScreen.Visibility = ViewStates.Visible;
            // For example, a tap at 0 s sets taps to 1 and a tap at 2 s sets it to 2. The first
            // timer fires at 3 s, sees 1 ≠ 2, and leaves the button visible; the second timer
            // fires at 5 s and hides it.
            int tap = ++taps;
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(3), () =>
            {
                if (tap == taps)
                    fullScreen.Visibility = ViewStates.Gone;
                return false;
            });
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        /// <summary>
        /// Starts playback as soon as the media is prepared, so the user never has to press play.
        /// </summary>
        class MyOnPreparedListener : Java.Lang.Object, MediaPlayer.IOnPreparedListener
        {

            public void OnPrepared(MediaPlayer mp)
            {
                mp.Start();
            }
        }

        class MyOnErrorListener : Java.Lang.Object, MediaPlayer.IOnErrorListener
        {

            public bool OnError(MediaPlayer mp, [GeneratedEnum] MediaError what, int extra)
            {
                // Returning true marks the error as handled, so VideoView shows no error dialog of
                // its own and the screen simply stays as it is.
                return true;
            }
        }


        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
