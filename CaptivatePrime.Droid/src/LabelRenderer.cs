/*
 * Registers a Label renderer on Android that inherits all behaviour from the stock Xamarin.Forms
 * renderer; it adds only constructors, and only the context one forwards its argument.
 */
using System;
using Android.Content;
using Android.Content.Res;
using CaptivatePrime.Model;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Label), typeof(CaptivatePrime.Droid.LabelRenderer))]
namespace CaptivatePrime.Droid
{
    public class LabelRenderer : Xamarin.Forms.Platform.Android.LabelRenderer
    {
        public LabelRenderer() { }

        public LabelRenderer(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) { }

        public LabelRenderer(Android.Content.Context context) : base(context)
        {}
    }
}
