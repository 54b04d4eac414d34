/*
 * Turns each incoming push message into a system notification. The raw JSON under the "message"
 * data key is parsed into display text, which becomes the notification body. Tapping the
 * notification opens MainActivity with the raw payload attached. A stored counter supplies each
 * notification's id and is advanced after posting.
 */
using System;
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using AndroidX.Core.App;
using Android.Util;
using Firebase.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CaptivatePrime.Resources;

namespace CaptivatePrime.Droid
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        const string TAG = "MyFirebaseMessagingService";
        public override void OnMessageReceived(RemoteMessage message)
        {
        

            if (!message.Data.TryGetValue("message", out string payload))
            {
                return;
            }

            string notificationMessage = Parse(payload);

            // Messages whose parsed text is null or empty post no notification and leave the
            // counter unchanged.
            if (string.IsNullOrEmpty(notificationMessage))
            {
                return;
            }

            var notificationId = AndroidUtils.Instance.getCurrentNotificationId();

            var intent = new Intent(this, typeof(MainActivity));
            intent.AddFlags(ActivityFlags.ClearTop);
            intent.PutExtra("IsPushNotificationClick", true);
            intent.PutExtra("PushNotificationData", payload);

            // The notification id doubles as the request code, which keeps each pending intent and
            // its payload separate from earlier ones. Passing the same id to Notify means a new
            // notification does not replace older ones.
            var pendingIntent = PendingIntent.GetActivity(this, notificationId, intent, PendingIntentFlags.OneShot);


            NotificationCompat.BigTextStyle bigTextStyle = new NotificationCompat.BigTextStyle();
            bigTextStyle.BigText(notificationMessage);

            var notificationBuilder = new NotificationCompat.Builder(this, MainActivity.CHANNEL_ID)
                          .SetSmallIcon(Resource.Drawable.notificationicon)
                          .SetStyle(bigTextStyle)
                          .SetContentText(notificationMessage)
                          .SetAutoCancel(true)
                          .SetContentIntent(pendingIntent)
                          .SetColor(3031609);

            var notificationManager = NotificationManagerCompat.From(this);
            notificationManager.Notify(notificationId, notificationBuilder.Build());

            AndroidUtils.Instance.incrementAndSaveNotificationId(notificationId);
        }

        // Reads the "attributes" of the first child of the "data" token, then fills the message
        // template from modelNames by position. For example, message "{{name0}} posted in
        // {{{name1}}}" with modelNames ["A", "Board X"] gives "A posted in Board X". Triple braces
        // are replaced first, because "{{{name1}}}" contains "{{name1}}" and would otherwise keep
        // a stray brace on each side. Any exception, such as a missing token, yields the default
        // text.
        private string Parse(string payload)
        {
            try
            {
                var x = JObject.Parse(payload)
                     .SelectToken("data").First
                     .SelectToken("attributes");

                var message = x.SelectToken("message");
                var channelName = x.SelectToken("channel");
                var modelNames = x.SelectToken("modelNames");
                var stringPayload = message.ToString();

                int index = 0;
                foreach (var modelName in modelNames.Children())
                {
                    stringPayload = stringPayload.Replace("{{{name" + index + "}}}", modelName.ToString());
                    stringPayload = stringPayload.Replace("{{name" + index + "}}", modelName.ToString());
                    index++;
                }

                //for the Announcement message:
                if (channelName != null && channelName.ToString().Equals("announcement::received"))
                {
                    // Announcement messages discard the filled template and use a fixed localized
                    // text.
                    stringPayload = Strings.PushNotificationMessageForAnnouncement;
                }

               
                return stringPayload;
            }
            catch(Exception)
            {
                return Strings.DefaultNotificationMessage;
            }

        }
    }
}
