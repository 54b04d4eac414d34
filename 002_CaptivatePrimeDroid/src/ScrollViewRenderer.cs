using System;
using Android.Content;
using Android.Views;
using Xamarin.Forms;

namespace CaptivatePrime.Droid
{
    public class ScrollViewRenderer : global::Xamarin.Forms.Platform.Android.ScrollViewRenderer
    {
        public ScrollViewRenderer()
        {

        }
        /// <summary>
        /// The context is not passed to the base constructor, so the parameterless base constructor
        /// runs.
        /// </summary>
        public ScrollViewRenderer(Context context) 
        {
            
        }
        public ScrollViewRenderer(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) 
        {
            
        }
    }
}
