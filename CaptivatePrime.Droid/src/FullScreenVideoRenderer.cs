/*
 * Plays a video full screen in a modal page. The renderer inflates a native layout into itself,
 * points its VideoView at the view model's Src and starts playback as soon as the player is
 * prepared. Tapping the video shows or hides an exit button, which closes the page through the
 * navigation service.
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

[assembly: ExportRenderer(typeof(FullScreenVideo), typeof(FullScreenVideoRenderer))]
namespace CaptivatePrime.Droid
{
    public class FullScreenVideoRenderer : PageRenderer
    {
        View view;

        private readonly INavigationService _navService;

        public FullScreenVideoRenderer(Context context) : base(context)
        {
            _navService = Locator.CurrentMutable.GetService<INavigationService>();
        }

        /// <summary>
        /// Forms does not size the inflated child, so it is measured and laid out to exactly the
        /// renderer's bounds. For example, t=0 and b=1920 give a height of 1920.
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

            // Setup runs only when an element arrives with no previous one. The handlers are
            // lambdas, so they cannot be detached later by name.
            if (e.OldElement != null || Element == null)
            {
                return;
            }

            try
            {
                Android.App.Activity activity = Context as Android.App.Activity;

                view = activity.LayoutInflater.Inflate(Resource.Layout.fullscreenvideo, this, false);
                AddView(view);

                VideoView videoItem = view.FindViewById<VideoView>(Resource.Id.fullScreenVideoItem);
                ImageView exitFullScreen = view.FindViewById<ImageView>(Resource.Id.exitFullScreen);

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

                string videoPath = (Element as FullScreenVideo).ViewModel?.Src;
                // With no Src, nothing is loaded and the listeners stay unset, leaving an empty
                // player with a working exit button.
                if (videoPath != null)
                {
                    videoItem.SetVideoURI(Android.Net.Uri.Parse(videoPath));
                    videoItem.SetOnPreparedListener(new MyOnPreparedListener());
                    videoItem.SetOnErrorListener(new MyOnErrorListener());
                }
            }
            catch (Exception ex)
            {
                Android.Util.Log.Error("FullScreenVideoRenderer", ex.ToString());
            }
        }

        class MyOnPreparedListener : Java.Lang.Object, Android.Media.MediaPlayer.IOnPreparedListener
        {
            /// <summary>
            /// Starts playback as soon as preparation completes, with no user action.
            /// </summary>
            public void OnPrepared(Android.Media.MediaPlayer mp)
            {
                mp.Start();
            }
        }

        class MyOnErrorListener : Java.Lang.Object, Android.Media.MediaPlayer.IOnErrorListener
        {
            /// <summary>
            /// Returning true marks every error as handled, so the player's default error handling
            /// does not run.
            /// </summary>
            public bool OnError(Android.Media.MediaPlayer mp, [Android.Runtime.GeneratedEnum] Android.Media.MediaError what, int extra)
            {
                return true;
            }
        }
    }
}
