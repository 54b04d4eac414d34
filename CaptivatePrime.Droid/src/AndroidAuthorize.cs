/*
 * Registers and unregisters the device's Firebase push token with the server through the auth API
 * service located with Splat. Register stores the token in default shared preferences so that
 * Unregister can send the same value later. Both calls block until the request finishes, and both
 * catch any exception it throws. Unregister then clears the local authorization data. UserSignout
 * only writes a preference flag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Firebase.Iid;
using CaptivatePrime.Services.Api;

using Android.Preferences;

using Splat;

namespace CaptivatePrime.Droid
{
    public class AndroidAuthorize
    {

        public static void Register()
        {
            var refreshedToken = FirebaseInstanceId.Instance.Token;

            // A null or empty token returns early, so nothing is stored and the server is not
            // contacted.
            if (refreshedToken == null || refreshedToken.Length == 0)
            {
                return;
            }

            IPrimeApiService<IAuthPrimeApi> authService = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
            // The body names the app, sets the platform to GCM and sends certification as an empty
            // string.
            var pushNotification = new Dictionary<string, string>
            {
                { "appName", App.AppName },
                { "platform", "GCM" },
                { "registrationId",refreshedToken },
                { "certification","" },
            };
            ISharedPreferences prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);

            // This is the same key Unregister reads. It is written before the request, so the
            // token stays on record even when the request throws.
            prefs.Edit().PutString("/primeapi/v2/appNotifications", refreshedToken).Apply();
            try
            {
                Task response = authService.UserInitiated.AddPushNotification(pushNotification, Utils.Authorize.Instance.getAuthForHeader());
                // Wait blocks the calling thread. A faulted task throws here and is caught below,
                // so the caller cannot tell whether registration succeeded.
                response.Wait();
            }
            catch (Exception e)
            {
            }
        }


        public static void Unregister()
        {
            IPrimeApiService<IAuthPrimeApi> authService = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
            ISharedPreferences prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);

            // Falls back to an empty string when Register never stored a token, and that empty
            // value is then sent as registrationId.
            var androidToken = prefs.GetString("/primeapi/v2/appNotifications","");
            var pushNotification = new Dictionary<string, string>
            {
                { "appName", App.AppName },
                { "registrationId",androidToken }
            };
            try
            {
                Task response = authService.UserInitiated.DeletePushNotification(pushNotification, Utils.Authorize.Instance.getAuthForHeader());
                response.Wait();
            }
            catch (Exception e)
            {
            }

            // Runs after the delete attempt whether it succeeded or threw, so local authorization
            // data is always cleared.
            Utils.Authorize.Instance.ClearAndInvalidateData();
        }

        public static void UserSignout()
        {
            ISharedPreferences prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            // Sets the UserSignout preference to false. Apply writes it asynchronously.
            prefs.Edit().PutBoolean("UserSignout", false).Apply();
        }

        
    }
}
