/*
 * Serves as the launcher and as the target for links in the app's own scheme. A link that carries
 * a code parameter is passed to Authorize as a redirect before MainActivity starts, and NoHistory
 * keeps this activity off the back stack.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using System.Text.RegularExpressions;
using CaptivatePrime.Utils;

namespace CaptivatePrime.Droid
{
    [Activity(Label = "Captivate Prime", MainLauncher = true, Theme = "@style/Theme.Splash", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, NoHistory = true)]
    [IntentFilter(
        new[] { Intent.ActionView },
        DataScheme = "com.adobe.captivateprime",
        Categories = new[]
        {
            Intent.CategoryDefault,
            Intent.CategoryBrowsable,
            Intent.CategoryLauncher
        }
    )]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            var myIntent = Intent.Data;
            if (myIntent != null && myIntent.Scheme == "com.adobe.captivateprime")
            {
                // Matches code= followed by word characters anywhere in the URI. For example, a
                // link ending in ?code=Ab12&state=x yields the value code=Ab12, while a link
                // without code= yields an empty value, not null.
                Match codeMatch = new Regex("[\\n\\r]*code=(?<code>\\w+)").Match(Intent.Data.ToString());
                if (codeMatch.Value != null && !codeMatch.Value.Equals(""))
                {
                    // The whole URI, not only the captured code, is passed to the handler.
                    Authorize.Instance.handleRedirectURL(Intent.Data.ToString(), false);
                }
            }

            var intent = new Intent(this, typeof(MainActivity));

            //Resolve in Android v [5.1 to 8.1] Recents Apps list issue, where swiping deletes the app
            // 5.1, 6, 7, 8
            if ((int)Build.VERSION.SdkInt <= 23 || (int)Build.VERSION.SdkInt > 27)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }
            StartActivity(intent);
            Finish();
        }

        private void AddExtrasToIntent(Intent intent)
        {
            var extras = Intent.Extras;
            if (extras != null && extras.GetBoolean("IsPushNotificationClick", false))
            {
                intent.PutExtra("IsPushNotificationClick", extras.GetBoolean("IsPushNotificationClick", false));
                intent.PutExtra("PushNotificationLoId", extras.GetString("PushNotificationLoId", ""));
                intent.PutExtra("PushNotificationType", extras.GetString("PushNotificationType", ""));
                Intent.PutExtra("IsPushNotificationClick", false);
            }
        }

        protected override void OnStart()
        {
        }

        protected override void OnStop()
        {

        }

        protected override void OnResume()
        {

        }
    }
}
