/*
 * Draws an FFImageLoading cached image and, on any idiom other than tablet, overlays a vertical
 * shade that darkens the image toward the bottom.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using FFImageLoading.Forms.Platform;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace CaptivatePrime.Droid
{
    public class ImageGradientRenderer : CachedImageRenderer
    {
        bool _drawGradient = true;

        public ImageGradientRenderer() { }

        public ImageGradientRenderer(IntPtr handle, JniHandleOwnership transfer) : base() { }

        protected override void DispatchDraw(Canvas canvas)
        {
            base.DispatchDraw(canvas);
            if (_drawGradient && Xamarin.Forms.Device.Idiom != TargetIdiom.Tablet)
            {
                // Runs from fully transparent black at the top to black at alpha 75 of 255 (about
                // 29% opacity) at the view's height. Clamp keeps the end colours beyond that
                // range.
                var gradient = new LinearGradient(
               0,
               0,
               0,
               Height,
               Xamarin.Forms.Color.FromRgba(0, 0, 0, 0).ToAndroid(),
               Xamarin.Forms.Color.FromRgba(0, 0, 0, 75).ToAndroid(),
               Shader.TileMode.Clamp);

                var paint = new Paint
                {
                    Dither = true
                };

                paint.SetShader(gradient);

                // DrawPaint fills the whole canvas clip, so the shade covers the image drawn just
                // above.
                canvas.DrawPaint(paint);
            }
        }


        protected override void OnElementChanged(ElementChangedEventArgs<FFImageLoading.Forms.CachedImage> e)
        {
            base.OnElementChanged(e);

        }
        protected override void OnDetachedFromWindow()
        {
            if (Element == null) return;
            base.OnDetachedFromWindow();
        }
    }


}
