/*
 * Gives MyFrame elements with HasShadow set an elevation and Z of 10, so Android draws its own
 * shadow under the frame. Frames without it keep the base renderer's look.
 */
using Android.Content;

using Xamarin.Forms.Platform.Android;

namespace CaptivatePrime.Droid
{
    class MyFrameRenderer : Xamarin.Forms.Platform.Android.AppCompat.FrameRenderer
    {
        public MyFrameRenderer (Context context) : base(context)
        {
        }
        protected override void OnElementChanged(
                               Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.Frame> e)
        {
            base.OnElementChanged(e);
            var model = e.NewElement as MyFrame;

            if (model == null)
                return;

            if (model.HasShadow)
            {
                Elevation = 10;
                this.TranslationZ = 0;
                SetZ(10);
            }
        }
    }
}
