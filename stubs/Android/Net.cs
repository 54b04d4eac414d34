/*
 * Stand-in for Android.Net of Mono.Android: URIs (over System.Uri parsing rules of Android's
 * own: opaque schemes keep their text) and the network state, read from the machine's network
 * interfaces through System.Net.NetworkInformation.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Android.Net
{
    /// <summary>A URI as Android keeps it: the text, with its parts read on demand.</summary>
    public class Uri : Java.Lang.Object, Android.Content.IParcelable
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text ?? "";
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri("file://" + file.AbsolutePath);
        }

        /// <summary>Escapes all but the allowed characters.</summary>
        public static string Encode(string s, string allow)
        {
            var result = new System.Text.StringBuilder();
            foreach (var c in s ?? "")
            {
                result.Append(allow != null && allow.IndexOf(c) >= 0 ? c.ToString() : System.Uri.EscapeDataString(c.ToString()));
            }
            return result.ToString();
        }

        System.Uri Parsed => System.Uri.TryCreate(text, UriKind.Absolute, out var parsed) ? parsed : null;

        /// <summary>The part before the first colon, when it is a scheme name.</summary>
        public string Scheme
        {
            get
            {
                var match = System.Text.RegularExpressions.Regex.Match(text, "^([A-Za-z][A-Za-z0-9+.-]*):");
                return match.Success ? match.Groups[1].Value : null;
            }
        }

        public string Host => Parsed?.Host;

        /// <summary>The decoded path (for file: URIs, the file's path).</summary>
        public string Path
        {
            get
            {
                var parsed = Parsed;
                if (parsed == null)
                {
                    return text.StartsWith("/") ? text : null;
                }
                return parsed.IsFile ? parsed.LocalPath : System.Uri.UnescapeDataString(parsed.AbsolutePath);
            }
        }

        public override string ToString()
        {
            return text;
        }

        public override bool Equals(object obj)
        {
            return obj is Uri other && other.text == text;
        }

        public override int GetHashCode()
        {
            return text.GetHashCode();
        }
    }

    /// <summary>The machine's network, as Android reports a phone's.</summary>
    public class ConnectivityManager : Java.Lang.Object
    {
        public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";

        /// <summary>Set by the device: the network state it forces (false: off), null for the machine's.</summary>
        public static Func<bool?> Forced { get; set; }

        /// <summary>The first interface that is up and is not loopback, or null when none is.</summary>
        public NetworkInfo ActiveNetworkInfo
        {
            get
            {
                if (Forced?.Invoke() == false)
                {
                    return null;
                }
                var up = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                if (up == null)
                {
                    // A machine with only loopback still reaches a server on 127.0.0.1.
                    up = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(ni => ni.OperationalStatus == OperationalStatus.Up);
                }
                return up == null ? null : new NetworkInfo(up);
            }
        }
    }

    public class NetworkInfo : Java.Lang.Object
    {
        readonly NetworkInterface networkInterface;

        internal NetworkInfo(NetworkInterface networkInterface)
        {
            this.networkInterface = networkInterface;
        }

        public bool IsConnected => networkInterface.OperationalStatus == OperationalStatus.Up;

        public bool IsConnectedOrConnecting => IsConnected;
    }
}
