/*
 * Shows one image filling a modal page and lets the user close it. The renderer inflates a native
 * layout into itself, then loads the image from the view model's ImagePath. Web addresses are
 * downloaded into a bitmap, and anything else is handed to the ImageView as a URI. Tapping the
 * image shows or hides the exit button, and the exit button pops the modal page through the
 * navigation service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.Views;
using Android.Widget;
using CaptivatePrime.Droid;
using CaptivatePrime.ViewModels;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using View = Android.Views.View;
using static Android.Views.View;

[assembly: ExportRenderer(typeof(FullScreenImage), typeof(FullScreenImageRenderer))]
namespace CaptivatePrime.Droid
{
    public class FullScreenImageRenderer : PageRenderer
    {
        private readonly INavigationService _navService;

        View view;
        Activity activity;
        ImageView image;
        ImageView exitFullScreen;

        public FullScreenImageRenderer(Context context) : base(context)
        {
            _navService = Locator.CurrentMutable.GetService<INavigationService>();
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);

            // Setup runs only when an element is attached with no previous one. Replacing or
            // detaching the element skips it.
            if (e.OldElement != null || Element == null)
            {
                return;
            }

            try
            {
                activity = Context as Activity;

                view = activity.LayoutInflater.Inflate(Resource.Layout.fullscreenimage, this, false);
                AddView(view);
        
                image = view.FindViewById<ImageView>(Resource.Id.fullScreenImageItem);
                exitFullScreen = view.FindViewById<ImageView>(Resource.Id.exitFullScreen);

                image.Click += Image_Click;
                exitFullScreen.Click += ExitFullScreen_Click;

              

                string imagePath = (Element as FullScreenImage).ViewModel?.ImagePath;
                if (imagePath != null)
                {
                   
                    // The case-insensitive prefix test matches both http and https addresses.
                    if (imagePath.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // GetImageBitmap returns a task. It is awaited on a background thread and
                        // the bitmap is set on the main thread once it arrives, so the calling
                        // thread does not wait for the download.
                        Task.Run(async () =>
                        {
                            Bitmap imageBitmap = await AndroidUtils.GetImageBitmap(imagePath, false);

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                image.SetImageBitmap(imageBitmap);
                            });
                        });
                          
                    }
                    else
                    {
                        image.SetImageURI(Android.Net.Uri.Parse(imagePath));
                    }
                    
                }

            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// The inflated view is a plain Android child, so the renderer must measure and place it
        /// itself. It gets exactly the renderer's size: for example, l=0 and r=1080 give a width of
        /// 1080, measured in Exactly mode.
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

        void Image_Click(object sender, EventArgs e)
        {
            if (exitFullScreen.Visibility == ViewStates.Gone)
                exitFullScreen.Visibility = ViewStates.Visible;
            else
                exitFullScreen.Visibility = ViewStates.Gone;
        }

        void ExitFullScreen_Click(object sender, EventArgs e)
        {
            _navService.PopModalAsync();
        }
      
    }
}
