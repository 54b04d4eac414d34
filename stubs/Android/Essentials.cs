/* Stand-in for the Android members of Xamarin.Essentials (Platform), which the served package's
   shared build lacks: it keeps the activity the app runs in and the permission results handed on. */
using System.Collections.Generic;
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        static readonly Dictionary<string, Permission> results = new Dictionary<string, Permission>();
        static Activity activity;

        public static void Init(Activity activity, Bundle bundle)
        {
            Platform.activity = activity;
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            lock (results)
            {
                for (int i = 0; i < permissions.Length && i < grantResults.Length; i++)
                {
                    results[permissions[i]] = grantResults[i];
                }
            }
        }
    }
}
