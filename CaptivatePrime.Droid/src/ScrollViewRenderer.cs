/*
 * Subclasses the Xamarin.Forms Android scroll view renderer without adding behavior of its own;
 * its three constructors only run base constructors.
 */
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
        /// The context is passed to the base constructor.
        /// </summary>
        public ScrollViewRenderer(Context context) : base(context)
        {
            
        }
        /// <summary>
        /// Neither argument is used here; the base class's parameterless constructor runs
        /// implicitly.
        /// </summary>
        public ScrollViewRenderer(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) 
        {
            
        }
    }
}
