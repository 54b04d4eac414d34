/*
 * Stand-in for the Google Play services and Firebase packages that the Android head calls:
 * play services are there, the push token is a settable value, and the messaging services are
 * bases whose callbacks the device may call with a message.
 */
using System.Collections.Generic;

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        /// <summary>What the phone answers; a phone with play services by default.</summary>
        public int Status { get; set; } = ConnectionResult.Success;

        public int IsGooglePlayServicesAvailable(Android.Content.Context context)
        {
            return Status;
        }

        public bool IsUserResolvableError(int errorCode)
        {
            return errorCode != ConnectionResult.Success;
        }
    }
}

namespace Firebase.Iid
{
    public class FirebaseInstanceId : Java.Lang.Object
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        /// <summary>The push token of this install; set by the device (none by default).</summary>
        public string Token { get; set; }
    }

    public class FirebaseInstanceIdService : Android.App.Service
    {
        public virtual void OnTokenRefresh()
        {
        }
    }
}

namespace Firebase.Messaging
{
    public class RemoteMessage : Java.Lang.Object
    {
        public RemoteMessage(IDictionary<string, string> data)
        {
            Data = data;
        }

        public IDictionary<string, string> Data { get; }
    }

    public class FirebaseMessagingService : Android.App.Service
    {
        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }
    }
}
