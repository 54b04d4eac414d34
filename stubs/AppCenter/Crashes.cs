/*
 * Stand-in for the Microsoft.AppCenter.Crashes package. Handled errors are written to the trace
 * log. Once started, an unhandled exception becomes a pending crash report;
 * pending reports go through ShouldProcessErrorReport and, unless the user chose AlwaysSend
 * before, wait for NotifyUserConfirmation when ShouldAwaitUserConfirmation returns true. A sent
 * report is written to the log; a report the user declines is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter.Crashes
{
    public enum UserConfirmation
    {
        DontSend,
        Send,
        AlwaysSend
    }

    public class ErrorReport
    {
        public string Id { get; set; }

        public DateTimeOffset AppErrorTime { get; set; }

        public Exception Exception { get; set; }

        public string StackTrace { get; set; }

        public bool IsCrash { get; set; }

        public IDictionary<string, string> Properties { get; set; }
    }

    public static class Crashes
    {
        private static readonly object gate = new object();
        private static readonly List<ErrorReport> pending = new List<ErrorReport>();
        private static bool started;
        private static bool alwaysSend;

        public static Func<bool> ShouldAwaitUserConfirmation { get; set; }

        public static Func<ErrorReport, bool> ShouldProcessErrorReport { get; set; }

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            // The report is only written to the log here, whereas the real Crashes.TrackError
            // sends the handled error to App Center.
            var report = NewReport(exception, false, properties);
            AppCenter.Write("[AppCenter] Error " + report.Id + " user=" + AppCenter.UserId + " " + exception);
        }

        /// <summary>
        /// The name the app calls for TrackError.
        /// </summary>
        public static void Track(Exception exception)
        {
            TrackError(exception);
        }

        public static void NotifyUserConfirmation(UserConfirmation confirmation)
        {
            List<ErrorReport> waiting;
            lock (gate)
            {
                waiting = pending.ToList();
                pending.Clear();
                if (confirmation == UserConfirmation.AlwaysSend)
                {
                    // AlwaysSend lives only in this static field for the process, whereas the real
                    // SDK stores the choice so later sessions skip the prompt.
                    alwaysSend = true;
                }
            }
            foreach (var report in waiting)
            {
                if (confirmation == UserConfirmation.DontSend)
                {
                    AppCenter.Write("[AppCenter] Crash " + report.Id + " not sent: the user declined.");
                }
                else
                {
                    Send(report);
                }
            }
        }

        internal static void StartService()
        {
            lock (gate)
            {
                if (started)
                {
                    return;
                }
                started = true;
            }
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                if (e.ExceptionObject is Exception exception)
                {
                    // The crash is handled at once inside the UnhandledException event, while the
                    // real SDK saves it and processes it on the next app start.
                    Crashed(exception);
                }
            };
        }

        private static void Crashed(Exception exception)
        {
            var report = NewReport(exception, true, null);
            if (ShouldProcessErrorReport != null && !ShouldProcessErrorReport(report))
            {
                AppCenter.Write("[AppCenter] Crash " + report.Id + " not processed: " + exception.GetType().FullName);
                return;
            }
            bool ask;
            lock (gate)
            {
                ask = !alwaysSend && ShouldAwaitUserConfirmation != null;
            }
            if (ask && ShouldAwaitUserConfirmation())
            {
                lock (gate)
                {
                    pending.Add(report);
                }
                AppCenter.Write("[AppCenter] Crash " + report.Id + " waits for the user's confirmation.");
                return;
            }
            Send(report);
        }

        private static void Send(ErrorReport report)
        {
            AppCenter.Write("[AppCenter] Crash " + report.Id + " sent, user=" + AppCenter.UserId + " " + report.StackTrace);
        }

        private static ErrorReport NewReport(Exception exception, bool isCrash, IDictionary<string, string> properties)
        {
            return new ErrorReport
            {
                Id = Guid.NewGuid().ToString(),
                AppErrorTime = DateTimeOffset.Now,
                Exception = exception,
                StackTrace = exception.ToString(),
                IsCrash = isCrash,
                Properties = properties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties)
            };
        }
    }
}
