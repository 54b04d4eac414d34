/*
 * Stand-in for the Plugin.Connectivity package: CrossConnectivity.Current reports whether the
 * machine has a working network interface other than loopback. IsConnectedOverride lets the
 * device stand-in switch the network off (false) or on (true); null goes back to the machine's
 * state. ConnectivityChanged is raised when the reported state changes, by the override or by
 * the machine.
 */
using System;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        private static readonly Lazy<ConnectivityImplementation> implementation =
            new Lazy<ConnectivityImplementation>(() => new ConnectivityImplementation());

        public static IConnectivity Current
        {
            get { return implementation.Value; }
        }
    }

    public class ConnectivityImplementation : IConnectivity
    {
        private readonly object sync = new object();
        private bool? isConnectedOverride;
        private bool lastReported;
        private ConnectivityChangedEventHandler connectivityChanged;
        private bool watchingMachine;

        public ConnectivityImplementation()
        {
            lastReported = IsConnected;
        }

        public bool IsConnected
        {
            get { return isConnectedOverride ?? NetworkInterface.GetIsNetworkAvailable(); }
        }

        public bool? IsConnectedOverride
        {
            get { return isConnectedOverride; }
            set
            {
                isConnectedOverride = value;
                Report();
            }
        }

        public event ConnectivityChangedEventHandler ConnectivityChanged
        {
            add
            {
                lock (sync)
                {
                    connectivityChanged += value;
                    if (!watchingMachine)
                    {
                        watchingMachine = true;
                        try
                        {
                            NetworkChange.NetworkAvailabilityChanged += (s, e) => Report();
                        }
                        catch (Exception)
                        {
                            // Without network change notices only the override raises the event.
                        }
                    }
                }
            }
            remove
            {
                lock (sync)
                {
                    connectivityChanged -= value;
                }
            }
        }

        private void Report()
        {
            ConnectivityChangedEventHandler handler;
            bool now = IsConnected;
            lock (sync)
            {
                if (now == lastReported)
                {
                    return;
                }
                lastReported = now;
                handler = connectivityChanged;
            }
            handler?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = now });
        }
    }
}
