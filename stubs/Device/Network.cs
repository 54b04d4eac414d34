/*
 * The phone's network switch: when the Plugin.Connectivity stand-in's override turns the network
 * off, Android's ConnectivityManager reports no active network too, as a phone in flight mode does,
 * and every HTTP request of the phone's process (the app's calls, downloads and web-view loads)
 * fails as it does without a network: the process's default proxy then sends it to a port of this
 * machine that takes no connection. Files on the phone still load.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

using Plugin.Connectivity;

namespace Device
{
    static class Network
    {
        /// <summary>A port held and never listened on: a connection to it is refused.</summary>
        static readonly Socket nowhere = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        [ModuleInitializer]
        internal static void Link()
        {
            Android.Net.ConnectivityManager.Forced = () => (CrossConnectivity.Current as ConnectivityImplementation)?.IsConnectedOverride;
            nowhere.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            HttpClient.DefaultProxy = new Switch(HttpClient.DefaultProxy, new Uri("http://127.0.0.1:" + ((IPEndPoint)nowhere.LocalEndPoint).Port));
        }

        static bool Off => (CrossConnectivity.Current as ConnectivityImplementation)?.IsConnectedOverride == false;

        /// <summary>The machine's own proxy while the network is on; the refusing port while it is off.</summary>
        sealed class Switch : IWebProxy
        {
            readonly IWebProxy machine;
            readonly Uri refused;

            public Switch(IWebProxy machine, Uri refused)
            {
                this.machine = machine;
                this.refused = refused;
            }

            public ICredentials Credentials
            {
                get => machine.Credentials;
                set => machine.Credentials = value;
            }

            public Uri GetProxy(Uri destination)
            {
                return Off ? refused : machine.GetProxy(destination);
            }

            public bool IsBypassed(Uri host)
            {
                return !Off && machine.IsBypassed(host);
            }
        }
    }
}
