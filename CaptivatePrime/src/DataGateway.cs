/*
 * Tells whether the device has a network connection before a server page is opened.
 */
using Plugin.Connectivity;

namespace CaptivatePrime
{
    public static class DataGateway
    {
        public static bool IsConnected()
        {
            return CrossConnectivity.Current.IsConnected;
        }
    }
}
