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
        Lollipop = 21,
        LollipopMr1 = 22,
        M = 23,
        N = 24,
        NMr1 = 25,
        O = 26,
        OMr1 = 27,
        P = 28,
        Q = 29,
        R = 30,
        S = 31,
        SV2 = 32,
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

        public ICollection<string> KeySet()
        {
            return new List<string>(values.Keys);
        }

        public bool ContainsKey(string key)
        {
            return values.ContainsKey(key);
        }

        public bool IsEmpty => values.Count == 0;

        public int Size()
        {
            return values.Count;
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

        public void Remove(string key)
        {
            values.Remove(key);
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

        public void PutLong(string key, long value)
        {
            values[key] = value;
        }

        public void PutDouble(string key, double value)
        {
            values[key] = value;
        }

        public void PutStringArray(string key, string[] value)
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

        public int GetInt(string key)
        {
            return Get(key, 0);
        }

        public int GetInt(string key, int defaultValue)
        {
            return Get(key, defaultValue);
        }

        public long GetLong(string key)
        {
            return Get(key, 0L);
        }

        public long GetLong(string key, long defaultValue)
        {
            return Get(key, defaultValue);
        }

        public string[] GetStringArray(string key)
        {
            return Get<string[]>(key, null);
        }
    }

    /// <summary>The shared storage: folders under the data folder's "external".</summary>
    public static class Environment
    {
        public const string MediaMounted = "mounted";
        public static readonly string DirectoryDownloads = "Download";
        public static readonly string DirectoryPictures = "Pictures";
        public static readonly string DirectoryMovies = "Movies";
        public static readonly string DirectoryMusic = "Music";
        public static readonly string DirectoryDocuments = "Documents";
        public static readonly string DirectoryDcim = "DCIM";

        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Android.Content.Context.DataFolder("external"));

        public static string ExternalStorageState => MediaMounted;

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

        public long BlockSizeLong => 4096;

        public long AvailableBlocksLong => drive.AvailableFreeSpace / BlockSizeLong;
    }

    public interface IBinder : Android.Runtime.IJavaObject
    {
    }

    public static class Debug
    {
        public static bool IsDebuggerConnected => System.Diagnostics.Debugger.IsAttached;
    }

    /// <summary>The strict-mode policies in force; nothing here checks them.</summary>
    public static class StrictMode
    {
        public static VmPolicy CurrentVmPolicy { get; private set; }

        public static ThreadPolicy CurrentThreadPolicy { get; private set; }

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

    /// <summary>A parcel: values written and read back in order.</summary>
    public sealed class Parcel : Java.Lang.Object
    {
        readonly Queue<object> values = new Queue<object>();

        public void WriteString(string value)
        {
            values.Enqueue(value);
        }

        public string ReadString()
        {
            return values.Count == 0 ? null : values.Dequeue() as string;
        }
    }
}
