/*
 * Gives native progress bars a fixed green tint and stops Android from saving or restoring their
 * view state. Detach is guarded the same way as in the list view renderer.
 */
using System;
using Android.Content;
using Android.Content.Res;
using Android.Runtime;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace CaptivatePrime.Droid
{
    #pragma warning disable CS0809
    class CustomProgressBarRenderer : ProgressBarRenderer
    {
        public CustomProgressBarRenderer() : base()
        {

        }

        public CustomProgressBarRenderer(IntPtr javaReference, JniHandleOwnership transfer)
        {

        }

        public CustomProgressBarRenderer(Context context) : base(context)
        {
        
        }
        protected override void OnElementChanged(ElementChangedEventArgs<ProgressBar> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                // ProgressTintList takes a ColorStateList, so the single Forms color is wrapped to
                // apply in every state.
                Control.ProgressTintList = ColorStateList.ValueOf(Color.FromRgb(67,205,96).ToAndroid());
                // An id of -1 is View.NO_ID. Together with SaveEnabled set to false, Android keeps
                // no saved instance state for this bar.
                Control.Id = -1;
                Control.SaveEnabled = false;
            }
        }

        protected override void OnDetachedFromWindow()
        {
            // suppresses the error it shows when detaching from window
            if (Element == null)
            { 
                return; 
            }
            base.OnDetachedFromWindow();
        }
    }
}
