/*
 * Receives https VIEW intents for five declared hosts, forwards the link to MainActivity in the
 * IsDeepLink and LinkData extras, and then finishes. When a navigation service is registered, it
 * also parses and stores the link through the shared Helper. If the user is authorized, it also
 * navigates to the link right away. The activity shows no screen of its own.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using System;
using Xamarin.Forms;
using Splat;

namespace CaptivatePrime.Droid
{
    // AutoVerify on each filter asks the system to verify the app's claim to these hosts, so
    // matching links open here directly.
    [Activity(Name = "com.adobe.captivateprime.DeepLinkActivity", Label = "Captivate Prime",
        Icon = "@drawable/icon", Theme = "@style/Theme.Splash",
        ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    [IntentFilter(new string[] { "android.intent.action.VIEW" },
    AutoVerify = true,
    Categories = new string[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" },
    DataScheme = "https",
    DataHost = "learning.example")]
    [IntentFilter(new string[] { "android.intent.action.VIEW" },
    AutoVerify = true,
    Categories = new string[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" },
    DataScheme = "https",
    DataHost = "learning-eu.example")]
    [IntentFilter(new string[] { "android.intent.action.VIEW" },
    AutoVerify = true,
    Categories = new string[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" },
    DataScheme = "https",
    DataHost = "learning-stage1.example")]
    [IntentFilter(new string[] { "android.intent.action.VIEW" },
    AutoVerify = true,
    Categories = new string[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" },
    DataScheme = "https",
    DataHost = "learning-stage2.example")]
    [IntentFilter(new string[] { "android.intent.action.VIEW" },
    AutoVerify = true,
    Categories = new string[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" },
    DataScheme = "https",
    DataHost = "learning-lms.example")]
    public class DeepLinkActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            if (Intent.Action == Intent.ActionView)
            {
                var startIntent = new Intent(this, typeof(MainActivity));
                // NewTask is set only for API levels up to 23 and above 27. For example, API 26
                // starts MainActivity without the flag, while API 28 sets it.
                if (Convert.ToInt32(Build.VERSION.SdkInt) <= 23 || Convert.ToInt32(Build.VERSION.SdkInt) > 27)
                {
                    startIntent.SetFlags(ActivityFlags.NewTask);
                }
                startIntent.PutExtra("IsDeepLink", true);
                startIntent.PutExtra("LinkData", Intent.DataString);
                StartActivity(startIntent);
                // The in-process handling below runs only when a navigation service is registered
                // with Splat. Otherwise, only the intent extras carry the link.
                if (Locator.CurrentMutable.GetService<INavigationService>() != null)
                {
                    Utils.Helper.Instance.ParseAndStoreDeepLinkResult(this.Intent.DataString);
                    if (Utils.Authorize.Instance.isAuthorized())
                    {
                        Utils.Helper.Instance.NavigateToDeepLink(this.Intent.DataString);
                    }
                }
            }
            // Finish runs for every intent, including non-VIEW ones, so this activity does not
            // remain on the back stack.
            Finish();
        }
        }
}
