/*
 * Stand-in for Android.OS of Mono.Android: bundles of values, the build description of the
 * phone played (settable, with a retail phone's values), the shared storage folders under the
 * app's data folder, and the strict-mode policies, which are only kept.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        M = 23,
        OMr1 = 27,
        Tiramisu = 33
    }

    /// <summary>What the phone says it is. A retail phone by default; a device may set other values.</summary>
    public static class Build
    {
        public static string Brand { get; set; } = "google";
        public static string Device { get; set; } = "panther";
        public static string Fingerprint { get; set; } = "google/panther/panther:13/TQ3A.230805.001/10316531:user/release-keys";
        public static string Hardware { get; set; } = "panther";
        public static string Host { get; set; } = "abfarm-release";
        public static string Manufacturer { get; set; } = "Google";
        public static string Model { get; set; } = "Pixel 7";
        public static string Product { get; set; } = "panther";
        public static string Display { get; set; } = "TQ3A.230805.001";
        public static string Tags { get; set; } = "release-keys";
        public static string Serial { get; set; } = "unknown";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.Tiramisu;
            public static string Release { get; set; } = "13";
        }
    }

    /// <summary>Named values, kept in insertion order.</summary>
    public class Bundle : Java.Lang.Object, Android.Content.IParcelable
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Bundle()
        {
        }

        public Bundle(Bundle other)
        {
            PutAll(other);
        }

        public object Get(string key)
        {
            return values.TryGetValue(key, out var value) ? value : null;
        }

        internal void Put(string key, object value)
        {
            values[key] = value;
        }

        public void PutAll(Bundle other)
        {
            if (other == null)
            {
                return;
            }
            foreach (var pair in other.values)
            {
                values[pair.Key] = pair.Value;
            }
        }

        public void PutString(string key, string value)
        {
            values[key] = value;
        }

        public void PutBoolean(string key, bool value)
        {
            values[key] = value;
        }

        public void PutInt(string key, int value)
        {
            values[key] = value;
        }

        T Get<T>(string key, T defaultValue)
        {
            return values.TryGetValue(key, out var value) && value is T typed ? typed : defaultValue;
        }

        public string GetString(string key)
        {
            return Get<string>(key, null);
        }

        public string GetString(string key, string defaultValue)
        {
            return Get(key, defaultValue);
        }

        public bool GetBoolean(string key)
        {
            return Get(key, false);
        }

        public bool GetBoolean(string key, bool defaultValue)
        {
            return Get(key, defaultValue);
        }
    }

    /// <summary>The shared storage: folders under the data folder's "external".</summary>
    public static class Environment
    {
        public static readonly string DirectoryDownloads = "Download";

        /// <summary>
        /// Android gives the device's shared storage root here, whereas this stub points under the
        /// app's data folder, so files put here stay on the machine running the app.
        /// </summary>
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Android.Content.Context.DataFolder("external"));

        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            return new Java.IO.File(Android.Content.Context.DataFolder(Path.Combine("external", type ?? "")));
        }
    }

    /// <summary>The space of the file system that holds a path, in blocks of 4096 bytes.</summary>
    public class StatFs : Java.Lang.Object
    {
        readonly DriveInfo drive;

        public StatFs(string path)
        {
            drive = new DriveInfo(Path.GetFullPath(path));
        }

        /// <summary>
        /// This is fixed at 4096, whereas Android reports the real block size of the file system
        /// that holds the path.
        /// </summary>
        public long BlockSizeLong => 4096;

        public long AvailableBlocksLong => drive.AvailableFreeSpace / BlockSizeLong;
    }

    public static class Debug
    {
        /// <summary>
        /// This is true when a .NET debugger is attached to this process, whereas Android reports
        /// whether a Java debugger is connected to the app.
        /// </summary>
        public static bool IsDebuggerConnected => System.Diagnostics.Debugger.IsAttached;
    }

    /// <summary>The strict-mode policies in force; nothing here checks them.</summary>
    public static class StrictMode
    {
        public static VmPolicy CurrentVmPolicy { get; private set; }

        public static ThreadPolicy CurrentThreadPolicy { get; private set; }

        /// <summary>
        /// The policy is only stored, whereas Android applies and enforces it. Nothing in this stub
        /// ever checks it.
        /// </summary>
        public static void SetVmPolicy(VmPolicy policy)
        {
            CurrentVmPolicy = policy;
        }

        public static void SetThreadPolicy(ThreadPolicy policy)
        {
            CurrentThreadPolicy = policy;
        }

        public sealed class VmPolicy : Java.Lang.Object
        {
            public sealed class Builder : Java.Lang.Object
            {
                public VmPolicy Build()
                {
                    return new VmPolicy();
                }
            }
        }

        public sealed class ThreadPolicy : Java.Lang.Object
        {
            public bool PermitsAll { get; private set; }

            public sealed class Builder : Java.Lang.Object
            {
                bool permitAll;

                public Builder PermitAll()
                {
                    permitAll = true;
                    return this;
                }

                public ThreadPolicy Build()
                {
                    return new ThreadPolicy { PermitsAll = permitAll };
                }
            }
        }
    }

    /// <summary>A parcel: its values, read back in order.</summary>
    public sealed class Parcel : Java.Lang.Object
    {
        readonly Queue<object> values = new Queue<object>();

        public string ReadString()
        {
            // Nothing here writes into a parcel, so the queue stays empty and this gives null each
            // time.
            return values.Count == 0 ? null : values.Dequeue() as string;
        }
    }
}
