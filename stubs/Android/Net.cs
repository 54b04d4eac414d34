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

        public static string Encode(string s)
        {
            return System.Uri.EscapeDataString(s ?? "");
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

        public static string Decode(string s)
        {
            return System.Uri.UnescapeDataString(s ?? "");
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

        public string Authority => Parsed?.Authority;

        public int Port => Parsed?.IsDefaultPort == false ? Parsed.Port : -1;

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

        public string EncodedPath => Parsed?.AbsolutePath;

        public string Query => Parsed == null || Parsed.Query.Length == 0 ? null : System.Uri.UnescapeDataString(Parsed.Query.Substring(1));

        public string Fragment => Parsed == null || Parsed.Fragment.Length == 0 ? null : Parsed.Fragment.Substring(1);

        public string LastPathSegment => PathSegments.LastOrDefault();

        public System.Collections.Generic.IList<string> PathSegments =>
            (Path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();

        public string GetQueryParameter(string key)
        {
            var query = Parsed?.Query;
            if (string.IsNullOrEmpty(query))
            {
                return null;
            }
            foreach (var pair in query.Substring(1).Split('&'))
            {
                var equals = pair.IndexOf('=');
                var name = System.Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
                if (name == key)
                {
                    return equals < 0 ? "" : System.Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
                }
            }
            return null;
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

    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1,
        Ethernet = 9
    }

    /// <summary>The machine's network, as Android reports a phone's.</summary>
    public class ConnectivityManager : Java.Lang.Object
    {
        public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";

        /// <summary>The first interface that is up and is not loopback, or null when none is.</summary>
        public NetworkInfo ActiveNetworkInfo
        {
            get
            {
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

        public bool IsAvailable => IsConnected;

        public ConnectivityType Type => networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? ConnectivityType.Wifi : ConnectivityType.Ethernet;

        public string TypeName => Type == ConnectivityType.Wifi ? "WIFI" : "ETHERNET";
    }
}
