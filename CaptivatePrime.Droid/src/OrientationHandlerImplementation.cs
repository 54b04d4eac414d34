/*
 * A dependency-service implementation through which shared code forces the current Forms activity
 * into landscape or portrait, or hands orientation back to the system; each call looks the
 * activity up again.
 */
using System;
using Android.App;
using Android.Content.PM;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(CaptivatePrime.Droid.OrientationHandlerImplementation))]

namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Preserve keeps every member from being stripped by the linker, since the class is created
    /// through DependencyService rather than referenced directly.
    /// </summary>
    [Android.Runtime.Preserve(AllMembers = true)]
    public class OrientationHandlerImplementation : IOrientationHandler
    {
        /// <summary>
        /// Returns null when the Forms context is not an Activity, which makes each orientation
        /// call a no-op.
        /// </summary>
        Activity GetActivity()
        {
            try
            {
                // A null Forms.Context casts to null without throwing, so it also yields null.
                return (Activity)Xamarin.Forms.Forms.Context;
            }
            catch (InvalidCastException)
            {
                return null;
            }
        }

        public void ForceLandscape()
        {
            var activity = GetActivity();
            if (activity != null) activity.RequestedOrientation = ScreenOrientation.Landscape;
        }

        public void ForcePortrait()
        {
            var activity = GetActivity();
            if (activity != null) activity.RequestedOrientation = ScreenOrientation.Portrait;
        }

        public void ResetOrientation()
        {
            var activity = GetActivity();
            // Unspecified lets the system choose the orientation again, undoing either forced
            // mode.
            if (activity != null) activity.RequestedOrientation = ScreenOrientation.Unspecified;
        }
    }

}
