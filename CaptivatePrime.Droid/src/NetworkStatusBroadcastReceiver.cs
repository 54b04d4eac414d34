using System;
using Android.Content;
using Android.Net;
using System.Threading;

namespace CaptivatePrime.Droid
{
    /// <summary>
    /// The attribute alone declares no intent filter, so this receiver only gets broadcasts if it
    /// is registered with a filter at runtime.
    /// </summary>
    [BroadcastReceiver]

    public class NetworkStatusBroadcastReceiver : BroadcastReceiver
    {
        public event EventHandler ConnectionStatusChanged;

        public override void OnReceive(Context context, Intent intent)
        {

            ThreadPool.QueueUserWorkItem(_ =>
            {
            // Sleep added to compensate for the delay in detecting internet connectivity after Android callback
            Thread.Sleep(5000);

            // Raise event if anyone's listening
            var handler = ConnectionStatusChanged;
            if (handler != null)
            {
                // Raised on a thread-pool thread after the five second wait, so handlers that
                // touch UI must marshal to the main thread.
                handler(this, EventArgs.Empty);
            }
            });
        }
    }
}
