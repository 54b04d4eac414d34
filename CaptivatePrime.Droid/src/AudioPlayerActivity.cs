/*
 * Plays the URL passed in the starting intent's "url" extra in a full-screen, portrait VideoView
 * with standard media controls. Tapping the video shows an exit button that finishes the activity.
 * A timer hides the button again three seconds after the latest tap. Playback starts only once the
 * player reports that it is prepared. At that point the controls are shown with the largest
 * possible timeout. Errors are reported back to the player as handled.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Text;
using Android.Util;

using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;


namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Listing orientation and screen size changes keeps the activity from being recreated, and
    /// playback from being reset, when those change.
    /// </summary>
    [Activity(Label = "AudioPlayerActivity", Theme = "@android:style/Theme.Black.NoTitleBar.Fullscreen", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, ScreenOrientation = ScreenOrientation.Portrait)]
    
    public class AudioPlayerActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {

            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.playerview);

            var mediaPlayer = FindViewById<VideoView>(Resource.Id.videoView);

            ImageView exitFullScreen = FindViewById<ImageView>(Resource.Id.exitFullScreen);

            
            var mediaController = new MediaController(this);
            // Anchoring the controller to the video view positions it over the video.
            mediaController.SetAnchorView(mediaPlayer);

            mediaPlayer.SetMediaController(mediaController);

            // Each tap shows the exit button and schedules its own hide after three seconds; only
            // the timer from the latest tap hides the button.
            int taps = 0;
            mediaPlayer.Click += (sender, ev) =>
            {
                exitFullScreen.Visibility = ViewStates.Visible;
                int tap = ++taps;
                Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(3), () => {
                    if (tap == taps)
                        exitFullScreen.Visibility = ViewStates.Gone;
                    return false;
                });
            };
            exitFullScreen.Click += (sender, ev) =>
            {
                this.Finish();
            };

            Android.OS.Bundle data = Intent.Extras;

            if (data != null)
            {
                // Without an extras bundle or a url value, the layout is shown but nothing is
                // loaded or played.
                var url = data.GetString("url");
                if (url != null)
                {
                    mediaPlayer.SetVideoURI(Android.Net.Uri.Parse(url));

                    // Start waits for the prepared callback because the source must be loaded
                    // before it can play.
                    mediaPlayer.SetOnPreparedListener(new MyOnPreparedListener(mediaController)); ;
                    mediaPlayer.SetOnErrorListener(new MyOnErrorListener());
                }
            }
        }

        



        class MyOnPreparedListener : Java.Lang.Object, MediaPlayer.IOnPreparedListener

        {
            readonly MediaController mediaController;

            public MyOnPreparedListener(MediaController mediaController)
            {
                this.mediaController = mediaController;
            }

            public void OnPrepared(MediaPlayer mp)
            {
                mp.Start();
                // Passing int.MaxValue as the timeout keeps the controller on screen instead of
                // letting it hide after the default delay.
                mediaController.Show(int.MaxValue);
            }
        }

        class MyOnErrorListener : Java.Lang.Object, MediaPlayer.IOnErrorListener

        {
            public bool OnError(MediaPlayer mp, MediaError what, int extra)
            {

                // Returning true tells the player this listener handled the error.
                return true;
            }
        }
    }
}
