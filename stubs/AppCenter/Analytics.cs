/*
 * Stand-in for the Microsoft.AppCenter.Analytics package: once started by AppCenter.Start, each
 * tracked event is written to the trace log; before that it is dropped, as the service drops
 * events when it is not started.
 */
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        private static bool started;

        public static void TrackEvent(string name, IDictionary<string, string> attributes = null)
        {
            if (!started)
            {
                AppCenterLog.Error("Analytics", "Event " + name + " dropped: Analytics is not started.");
                return;
            }
            AppCenter.Write("[AppCenter] Event " + name + " user=" + AppCenter.UserId + " "
                + string.Join(", ", (attributes ?? new Dictionary<string, string>()).Select(p => p.Key + "=" + p.Value)));
        }

        internal static void StartService()
        {
            started = true;
        }
    }
}
