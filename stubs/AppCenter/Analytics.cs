/*
 * Stand-in for the Microsoft.AppCenter.Analytics package: once started by AppCenter.Start, each
 * tracked event is written to the trace log and kept in TrackedEvents; before that it is dropped,
 * as the service drops events when it is not started.
 */
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter.Analytics
{
    public class EventLog
    {
        public string Name { get; set; }

        public string UserId { get; set; }

        public IDictionary<string, string> Properties { get; set; }
    }

    public static class Analytics
    {
        private static readonly List<EventLog> events = new List<EventLog>();
        private static bool started;

        public static IReadOnlyList<EventLog> TrackedEvents
        {
            get
            {
                lock (events)
                {
                    return events.ToList();
                }
            }
        }

        public static void TrackEvent(string name, IDictionary<string, string> attributes = null)
        {
            if (!started)
            {
                AppCenterLog.Error("Analytics", "Event " + name + " dropped: Analytics is not started.");
                return;
            }
            var copy = attributes == null ? new Dictionary<string, string>() : new Dictionary<string, string>(attributes);
            lock (events)
            {
                events.Add(new EventLog { Name = name, UserId = AppCenter.UserId, Properties = copy });
            }
            AppCenter.Write("[AppCenter] Event " + name + " user=" + AppCenter.UserId + " "
                + string.Join(", ", copy.Select(p => p.Key + "=" + p.Value)));
        }

        internal static void StartService()
        {
            started = true;
        }
    }
}
