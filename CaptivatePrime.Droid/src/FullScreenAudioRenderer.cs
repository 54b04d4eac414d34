/*
 * Plays an audio source full screen in a modal page, using a VideoView for playback. The renderer
 * inflates its own layout, loads the view model's Src and begins playing once the player is
 * prepared. A tap on the player toggles the exit button, and the exit button pops the modal page.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Widget;
using CaptivatePrime.Droid;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(FullScreenAudio), typeof(FullScreenAudioRenderer))]
namespace CaptivatePrime.Droid
{
    public class FullScreenAudioRenderer : PageRenderer
    {
        View view;

        private readonly INavigationService _navService;

        public FullScreenAudioRenderer(Context context) : base(context)
        {
            _navService = Locator.CurrentMutable.GetService<INavigationService>();
        }

        /// <summary>
        /// The inflated child gets exactly the renderer's width and height, because Forms does not
        /// lay it out. For example, l=0, r=1080, t=0 and b=1920 give 1080 by 1920.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            if (view == null)
                return;
            int msw = MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            int msh = MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);

            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);
        }

       
        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);

            // Setup happens only when an element is attached with none before it. Replacing or
            // detaching the element returns early.
            if (e.OldElement != null || Element == null)
            {
                return;
            }

            try
            {
                Android.App.Activity activity = Context as Android.App.Activity;

                view = activity.LayoutInflater.Inflate(Resource.Layout.fullscreenaudio, this, false);
                AddView(view);

                VideoView videoItem = view.FindViewById<VideoView>(Resource.Id.fullScreenAudioItem);
                ImageView exitFullScreen = view.FindViewById<ImageView>(Resource.Id.exitFullScreen);

                // Each tap flips the exit button between Visible and Gone, starting from whatever
                // state the layout gives it.
                videoItem.Click += (sender, ev) =>
                {
                    if (exitFullScreen.Visibility == ViewStates.Gone)
                        exitFullScreen.Visibility = ViewStates.Visible;
                    else
                        exitFullScreen.Visibility = ViewStates.Gone;
                };

                exitFullScreen.Click += (sender, ev) =>
                {
                    _navService.PopModalAsync();
                };

                // A null Src leaves the player empty and without listeners, while the exit button
                // still works.
                string videoPath = (Element as FullScreenAudio).ViewModel?.Src;
                if (videoPath != null)
                {
                    videoItem.SetVideoURI(Android.Net.Uri.Parse(videoPath));
                    videoItem.SetOnPreparedListener(new MyOnPreparedListener());
                    videoItem.SetOnErrorListener(new MyOnErrorListener());

                }

            }
            catch (Exception)
            {
            }
        }

        class MyOnPreparedListener : Java.Lang.Object, Android.Media.MediaPlayer.IOnPreparedListener
        {
            /// <summary>
            /// Playback begins automatically when preparation finishes.
            /// </summary>
            public void OnPrepared(Android.Media.MediaPlayer mp)
            {
                mp.Start();
            }
        }

        class MyOnErrorListener : Java.Lang.Object, Android.Media.MediaPlayer.IOnErrorListener
        {
            /// <summary>
            /// Returning true reports every error as handled, so the player's default error
            /// handling is skipped.
            /// </summary>
            public bool OnError(Android.Media.MediaPlayer mp, [Android.Runtime.GeneratedEnum] Android.Media.MediaError what, int extra)
            {
                return true;
            }
        }
    }
}
