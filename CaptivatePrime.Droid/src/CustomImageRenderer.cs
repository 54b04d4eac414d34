/*
 * Registers a renderer for every Xamarin.Forms Frame on Android. It extends the fast FrameRenderer
 * and adds no behavior, so each constructor sets nothing of its own.
 */
using System;
using Android.Content;
using CaptivatePrime.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android.FastRenderers;

[assembly: ExportRenderer(typeof(Xamarin.Forms.Frame), typeof(CustomImageRenderer))]
namespace CaptivatePrime.Droid
{
    public class CustomImageRenderer : FrameRenderer
    {

        public CustomImageRenderer(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
        {
        }
        public CustomImageRenderer()
        {
        }

        public CustomImageRenderer(Context context) : base(context)
        {
        }
    }

}
