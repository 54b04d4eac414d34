/*
 * Stand-in for the Microsoft.AppCenter package: Start picks the app id for the running platform
 * out of "ios=...;android=..." and starts the services named by type; every line goes to the
 * trace log with the user id set by SetUserId.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Xamarin.Forms;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        private static readonly object gate = new object();

        internal static string AppSecret { get; private set; }

        internal static string UserId { get; private set; }

        public static void Start(string appSecret, params Type[] services)
        {
            var platform = Platform();
            var parts = appSecret.Split(';', StringSplitOptions.RemoveEmptyEntries);
            var mine = parts.Select(p => p.Split('=', 2))
                .FirstOrDefault(p => p.Length == 2 && p[0].Trim().ToLowerInvariant() == platform);
            AppSecret = mine != null ? mine[1].Trim() : parts.FirstOrDefault(p => !p.Contains('='));
            foreach (var service in services)
            {
                if (service == typeof(Analytics.Analytics))
                {
                    Analytics.Analytics.StartService();
                }
                else if (service == typeof(Crashes.Crashes))
                {
                    Crashes.Crashes.StartService();
                }
                else
                {
                    AppCenterLog.Error("AppCenter", service.Name + " is not an App Center service.");
                    continue;
                }
                AppCenterLog.Info("AppCenter", service.Name + " started for app " + AppSecret + ".");
            }
        }

        private static string Platform()
        {
            try
            {
                return (Device.RuntimePlatform ?? string.Empty).ToLowerInvariant();
            }
            catch (InvalidOperationException)
            {
                // Forms is not initialised, so no platform is known.
                return string.Empty;
            }
        }

        public static void SetUserId(string userId)
        {
            // Any id is kept as given. The App Center SDK rejects a user id longer than 256
            // characters and keeps the previous one.
            UserId = userId;
        }

        internal static void Write(string line)
        {
            lock (gate)
            {
                Trace.WriteLine(line);
            }
        }
    }

    public static class AppCenterLog
    {
        public static void Debug(string tag, string message)
        {
            AppCenter.Write("[AppCenter] D " + tag + ": " + message);
        }

        internal static void Info(string tag, string message)
        {
            AppCenter.Write("[AppCenter] I " + tag + ": " + message);
        }

        internal static void Error(string tag, string message)
        {
            AppCenter.Write("[AppCenter] E " + tag + ": " + message);
        }
    }
}
