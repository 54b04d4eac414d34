using System;
using Android.Content;
using Android.Views;
using Xamarin.Forms.Platform.Android;


namespace CaptivatePrime.Droid
{
    public class ListViewRenderer : global::Xamarin.Forms.Platform.Android.ListViewRenderer
    {
        public ListViewRenderer()
        {

        }
        /// <summary>
        /// The context is not passed to the base constructor, so the parameterless base constructor
        /// runs.
        /// </summary>
        public ListViewRenderer(Context context)
        {
            
        }
        public ListViewRenderer(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
        {
            
        }
    }
}
