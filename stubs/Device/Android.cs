/*
 * The phone's own services for the app, as Android runs them: its push token (made once and kept
 * in the data folder; a new one goes to the app's instance-id service), push messages (`push
 * JSON`: the server's push service sends the notification to this phone's token, and the phone
 * hands what arrives to the app's messaging service), the notifications the app shows
 * (`notifications` lists them, `notification N` taps one: its pending intent starts), links
 * (`link URL`: a VIEW intent to the activity that declares the link) and the network switch
 * (`network on|off`: the connectivity broadcast goes to the receivers the app registered).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Firebase.Iid;
using Firebase.Messaging;
using Plugin.Connectivity;

namespace Device
{
    public sealed partial class Phone
    {
        static readonly HttpClient pushService = new HttpClient();

        /// <summary>This phone's push token: made on first start and kept.</summary>
        public string PushToken => FirebaseInstanceId.Instance.Token;

        /// <summary>Gives the phone its push token; a new token is told to the app's instance-id service.</summary>
        void StartAndroidServices()
        {
            var file = Path.Combine(Context.DataRoot, "push-token");
            if (File.Exists(file))
            {
                FirebaseInstanceId.Instance.Token = File.ReadAllText(file);
                return;
            }
            Directory.CreateDirectory(Context.DataRoot);
            File.WriteAllText(file, FirebaseInstanceId.Instance.Token = "device-" + Guid.NewGuid().ToString("N"));
            RunServices<FirebaseInstanceIdService>(service => service.OnTokenRefresh());
        }

        /// <summary>push JSON | notifications | notification N | link URL | network on|off; false for others.</summary>
        bool AndroidCommand(string verb, string rest)
        {
            switch (verb)
            {
                case "push" when rest.Length > 0:
                    Note("push: " + Push(rest) + " message(s) delivered");
                    return true;
                case "notifications":
                    Do(() => { });
                    NoteNotifications();
                    return true;
                case "notification" when int.TryParse(rest, out var n):
                    TapNotification(n);
                    return true;
                case "link" when rest.Length > 0:
                    Link(rest);
                    return true;
                case "network" when rest == "on" || rest == "off":
                    Network(rest == "on");
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Asks the server's push service to send a message to this phone (the JSON: "notification"
        /// naming one of the user's notifications, or the attributes channel, message, modelIds,
        /// modelNames, modelTypes), then receives what was sent; the number of messages delivered.
        /// </summary>
        public int Push(string json)
        {
            var message = JsonNode.Parse(json).AsObject();
            message["registrationId"] = PushToken;
            var sent = pushService.PostAsync(ServerUrl() + "/push/send", new StringContent(message.ToJsonString(), Encoding.UTF8, "application/json"))
                .GetAwaiter().GetResult();
            sent.EnsureSuccessStatusCode();
            return ReceivePushes();
        }

        /// <summary>
        /// Fetches the messages sent to this phone's token and hands each to the app's messaging
        /// service on a background thread, as Firebase does; the number delivered.
        /// </summary>
        int ReceivePushes()
        {
            var inbox = pushService.GetStringAsync(ServerUrl() + "/push/inbox/" + Uri.EscapeDataString(PushToken ?? "")).GetAwaiter().GetResult();
            var messages = JsonNode.Parse(inbox).AsArray().OfType<JsonObject>().ToList();
            Do(() => { }, false);
            foreach (var message in messages)
            {
                var data = message.ToDictionary(p => p.Key, p => p.Value?.GetValue<string>());
                RunServices<FirebaseMessagingService>(service => service.OnMessageReceived(new RemoteMessage(data)));
            }
            WaitStable(3000);
            NoteNotifications();
            return messages.Count;
        }

        /// <summary>The texts of the notifications shown, in the order they were posted.</summary>
        public IReadOnlyList<string> Notifications()
        {
            lock (Manager)
            {
                return Manager.Posted.OrderBy(p => p.Key).Select(p => p.Value.ContentText).ToList();
            }
        }

        /// <summary>Taps the nth notification (from 1): its pending intent starts; an auto-cancel one goes.</summary>
        public void TapNotification(int n)
        {
            KeyValuePair<int, Notification> shown;
            lock (Manager)
            {
                var all = Manager.Posted.OrderBy(p => p.Key).ToList();
                if (n < 1 || n > all.Count)
                {
                    throw new InvalidOperationException("No notification " + n + " (" + all.Count + " shown).");
                }
                shown = all[n - 1];
                if (shown.Value.AutoCancel)
                {
                    Manager.Posted.Remove(shown.Key);
                }
            }
            var pending = shown.Value.ContentIntent;
            if (pending != null)
            {
                Do(() => pending.Context.StartActivity(pending.Intent));
            }
        }

        /// <summary>Opens a link as another app would: a VIEW intent for the URL.</summary>
        public void Link(string url)
        {
            Do(() => Open(url));
        }

        /// <summary>
        /// Switches the phone's network off or back on; the connectivity broadcast goes to the
        /// app's receivers on the main thread, as Android sends it.
        /// </summary>
        public void Network(bool on)
        {
            ((ConnectivityImplementation)CrossConnectivity.Current).IsConnectedOverride = on ? null : false;
            Do(() => Android.App.Application.Context.SendBroadcast(new Intent(Android.Net.ConnectivityManager.ConnectivityAction)));
        }

        static NotificationManager Manager => (NotificationManager)Android.App.Application.Context.GetSystemService(Context.NotificationService);

        void NoteNotifications()
        {
            var texts = Notifications();
            for (var i = 0; i < texts.Count; i++)
            {
                Note("notification " + (i + 1) + ": " + texts[i]);
            }
        }

        static string ServerUrl()
        {
            var server = Environment.GetEnvironmentVariable("CAPTIVATEPRIME_SERVER");
            if (string.IsNullOrEmpty(server))
            {
                throw new InvalidOperationException("CAPTIVATEPRIME_SERVER names no server to send pushes through.");
            }
            return server.TrimEnd('/');
        }

        /// <summary>Makes each of the app's services of that kind and runs the callback on a background thread.</summary>
        void RunServices<T>(Action<T> callback) where T : Service
        {
            Type[] types;
            try
            {
                types = Assembly.Load("CaptivatePrimeDroid").GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            foreach (var type in types.Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<ServiceAttribute>() != null))
            {
                var service = (T)Activator.CreateInstance(type);
                try
                {
                    Task.Run(() => callback(service)).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    platform.Report(e);
                }
            }
        }
    }
}
