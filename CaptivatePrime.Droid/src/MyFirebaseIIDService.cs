/*
 * Reacts to a refreshed push token by re-registering the device with the server, but only while
 * the user is authorized. If the first attempt throws, the Android notification and secured-data
 * services are registered with the dependency service and the attempt is repeated once. A second
 * failure is ignored.
 */
using Android.App;
using Android.Util;
using Firebase.Iid;
using Xamarin.Forms;
using CaptivatePrime.Utils;
using CaptivatePrime.Droid;

namespace CaptivatePrime.Droid
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class MyFirebaseIIDService : FirebaseInstanceIdService
    {
        const string TAG = "MyFirebaseIIDService";
        public override void OnTokenRefresh()
        {
            var refreshedToken = FirebaseInstanceId.Instance.Token;
            Log.Debug(TAG, "Refreshed token: " + refreshedToken);
            try
            {
                SendRegistrationToServer(refreshedToken);
            }
            catch
            {
                DependencyService.Register<INotificationService, NotificationService>();

                DependencyService.Register<ISecuredDataProvider, Droid.AndroidSecuredDataProvider>();

                 try
                {
                    SendRegistrationToServer(refreshedToken);
                }
                catch
                {
                    //Not registered or Not logged In to app
                }
            }


            
        }
        void SendRegistrationToServer(string token)
        {
            // When the user is not authorized, nothing is sent to the server.
            if(Authorize.Instance.isAuthorized())
            {
                AndroidAuthorize.Register();
            }
           
        }
    }
}
