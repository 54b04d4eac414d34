/*
 * Hides the vertical scrollbar on native list views, and skips the base detach logic once the
 * Xamarin.Forms element is gone.
 */
using System;
using Android.Content;
using Android.Runtime;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;

namespace CaptivatePrime.Droid
{
    #pragma warning disable CS0809
    public class CustomListViewRenderer : global::Xamarin.Forms.Platform.Android.ListViewRenderer
    {
        public CustomListViewRenderer() : base()
        {

        }

        public CustomListViewRenderer(IntPtr javaReference, JniHandleOwnership transfer)
        {

        }

        public CustomListViewRenderer(Context context) : base(context)
        {

        }
        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            base.OnElementChanged(e);
            // Control can be null when no native view has been created, so the setting is applied
            // only when one exists.
            if (Control != null)
            {
                Control.VerticalScrollBarEnabled = false;          
            }
        }

        protected override void OnDetachedFromWindow()
        {
            // suppresses the error it shows when detaching from window
            if (Element == null)
            { 
                // Returning early means the base renderer's detach handling never runs for a
                // renderer with no element.
                return; 
            }
            base.OnDetachedFromWindow();
        }
    }
}
