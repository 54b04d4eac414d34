/*
 * Registers and unregisters this device's push token with the server's notification API. Register
 * saves the token in the default shared preferences before sending it, and Unregister sends that
 * saved value, so the same id is removed even if the current token has since changed. Both calls
 * block until the request completes and ignore any failure.
 */
using System;

using System.Collections.Generic;
using Android.Preferences;
using Android.App;
using Android.Content;
using Application = Android.App.Application;

using AndroidNotification = Android.App.Notification;
using Xamarin.Forms;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using Firebase.Iid;
using CaptivatePrime.Droid;
using Splat;

[assembly: Dependency(typeof(CaptivatePrime.Droid.NotificationService))]
namespace CaptivatePrime.Droid
{
    public class NotificationService : INotificationService
    {
        public NotificationService()
        {
        }

        public void Register()
        {
            var pushNotificationToken = FirebaseInstanceId.Instance.Token;

            // Without a token there is nothing to register, so neither the preferences nor the
            // server are touched.
            if(pushNotificationToken == null || pushNotificationToken.Length == 0)
            {
                return;
            }

            var prime = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();

            Dictionary<string, string> body = new Dictionary<string, string>
            {
                { "appName", App.AppName },
                { "platform", "GCM" },
                { "registrationId", pushNotificationToken },
                { "certification", "" }
            };

            ISharedPreferences sharedPreferences = PreferenceManager.GetDefaultSharedPreferences(Application.Context);
            ISharedPreferencesEditor editor = sharedPreferences.Edit();
            editor.PutString("/primeapi/v2/appNotifications", pushNotificationToken);
            editor.Apply();

            try
            {
                // Wait blocks the caller until the request ends. Errors are caught and dropped, so
                // the saved token stays even if the server call failed.
                prime.UserInitiated.AddPushNotification(body, Authorize.Instance.getAuthForHeader(false)).Wait();
            }
            catch (System.Exception)
            {
            }
            
        }

        public void Unregister()
        {
            var prime = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();

            ISharedPreferences sharedPreferences = PreferenceManager.GetDefaultSharedPreferences(Application.Context);
            // If no token was ever saved, an empty registration id is sent.
            string pushNotificationToken = sharedPreferences.GetString("/primeapi/v2/appNotifications", "");

            Dictionary<string, string> body = new Dictionary<string, string>
            {
                { "appName", App.AppName },
                { "registrationId", pushNotificationToken }
            };
            try
            {
                prime.UserInitiated.DeletePushNotification(body, Authorize.Instance.getAuthForHeader(false)).Wait();
            }
            catch (System.Exception)
            {
            }

            // Local data is cleared after the delete attempt, whether or not that attempt
            // succeeded.
            Authorize.Instance.ClearAndInvalidateData();

        }

        /// <summary>
        /// Only writes false under the "UserSignout" key and changes nothing else.
        /// </summary>
        public void UserSignout()
        {
            ISharedPreferences sharedPreferences = PreferenceManager.GetDefaultSharedPreferences(Application.Context);
            ISharedPreferencesEditor editor = sharedPreferences.Edit();
            editor.PutBoolean("UserSignout", false);
            editor.Apply();
        }
    }
}
