/*
 * Counts the HTTP requests of this process that are still waiting for their answer (from the
 * diagnostic events that HttpClient writes), so that the phone waits for the app's loads before
 * it calls the screen still.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Device
{
    sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
    {
        static int inFlight;
        static readonly HttpWatch watch = new HttpWatch();
        static readonly IDisposable subscription = DiagnosticListener.AllListeners.Subscribe(watch);

        /// <summary>The requests sent and not yet answered.</summary>
        public static int InFlight
        {
            get
            {
                GC.KeepAlive(subscription);
                return Math.Max(0, Volatile.Read(ref inFlight));
            }
        }

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
            {
                listener.Subscribe(this, name => name == "System.Net.Http.Request" || name == "System.Net.Http.Response");
            }
        }

        public void OnNext(KeyValuePair<string, object> value)
        {
            if (value.Key == "System.Net.Http.Request")
            {
                Interlocked.Increment(ref inFlight);
            }
            else if (value.Key == "System.Net.Http.Response" && Interlocked.Decrement(ref inFlight) < 0)
            {
                Interlocked.Exchange(ref inFlight, 0);
            }
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }
    }
}
