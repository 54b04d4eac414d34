/*
 * The phone's network switch: when the Plugin.Connectivity stand-in's override turns the network
 * off, Android's ConnectivityManager reports no active network too, as a phone in flight mode does.
 */
using System.Runtime.CompilerServices;

using Plugin.Connectivity;

namespace Device
{
    static class Network
    {
        [ModuleInitializer]
        internal static void Link()
        {
            Android.Net.ConnectivityManager.Forced = () => (CrossConnectivity.Current as ConnectivityImplementation)?.IsConnectedOverride;
        }
    }
}
