/*
 * Subclasses the Xamarin.Forms Android list view renderer without adding behavior of its own; its
 * three constructors only run base constructors.
 */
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
        /// The context is passed to the base constructor.
        /// </summary>
        public ListViewRenderer(Context context) : base(context)
        {
            
        }
        /// <summary>
        /// Neither argument is used here; the base class's parameterless constructor runs
        /// implicitly.
        /// </summary>
        public ListViewRenderer(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
        {
            
        }
    }
}
