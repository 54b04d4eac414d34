/*
 * The learner's path through the app as breadcrumbs (pages launched, in order), kept for the
 * session so that a crash or feedback report can say what led to it.
 */
using System.Collections.Generic;
using CaptivatePrime.Model;

namespace CaptivatePrime.Loggers
{
    public enum ActivityLogType
    {
        PageLaunched
    }

    public static class BreadcrumbLoggerModel
    {
        static readonly List<Breadcrumb> history = new List<Breadcrumb>();

        public static IReadOnlyList<Breadcrumb> History
        {
            get
            {
                lock (history)
                {
                    return history.ToArray();
                }
            }
        }

        public static void ClearHistory()
        {
            lock (history)
            {
                history.Clear();
            }
        }

        public static void AddHistory(Breadcrumb breadcrumb)
        {
            lock (history)
            {
                history.Add(breadcrumb);
            }
        }
    }
}
