/*
 * Stand-in for Android.Content.PM, Android.Content.Res and the content resolver of Mono.Android:
 * the package manager (this app's version, component states, which activities take an intent),
 * resources (values through the hook Resources.ValueLoader), assets (files under
 * AssetManager.Root) and content URIs, which name files of the data folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Android.Database;

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128,
        ScreenSize = 1024
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1
    }

    public enum ComponentEnabledState
    {
        Enabled = 1,
        Disabled = 2
    }

    [Flags]
    public enum ComponentEnableOption
    {
        DontKillApp = 1
    }

    [Flags]
    public enum PackageInfoFlags
    {
        MetaData = 128
    }

    [Flags]
    public enum ApplicationInfoFlags
    {
        Debuggable = 2
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        public string PackageName { get; set; } = "com.adobe.captivateprime";
        public ApplicationInfoFlags Flags { get; set; }
    }

    public class ActivityInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string Name { get; set; }
    }

    public class ResolveInfo : Java.Lang.Object
    {
        public ActivityInfo ActivityInfo { get; set; }
    }

    /// <summary>
    /// This app's package. Its version is AppVersionName (set by the app's build or device);
    /// an intent is taken by whatever the device starts intents with, when it has set one.
    /// </summary>
    public class PackageManager : Java.Lang.Object
    {
        readonly Dictionary<string, ComponentEnabledState> componentStates = new Dictionary<string, ComponentEnabledState>();

        public static string AppVersionName { get; set; } = "1.0";

        public static int AppVersionCode { get; set; } = 1;

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            return new PackageInfo { PackageName = packageName, VersionName = AppVersionName, VersionCode = AppVersionCode };
        }

        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            return GetPackageInfo(packageName, (PackageInfoFlags)flags);
        }

        public IList<ApplicationInfo> GetInstalledApplications(PackageInfoFlags flags)
        {
            return new List<ApplicationInfo> { Android.App.Application.Context.ApplicationInfo };
        }

        public void SetComponentEnabledSetting(ComponentName componentName, ComponentEnabledState newState, ComponentEnableOption flags)
        {
            componentStates[componentName.ClassName] = newState;
        }

        public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags)
        {
            var found = new List<ResolveInfo>();
            var resolve = ResolveActivity(intent, flags);
            if (resolve != null)
            {
                found.Add(resolve);
            }
            return found;
        }

        public IList<ResolveInfo> QueryIntentActivities(Intent intent, int flags)
        {
            return QueryIntentActivities(intent, (PackageInfoFlags)flags);
        }

        public ResolveInfo ResolveActivity(Intent intent, PackageInfoFlags flags)
        {
            if (Android.App.Application.ActivityStarter == null)
            {
                return null;
            }
            return new ResolveInfo
            {
                ActivityInfo = new ActivityInfo { PackageName = intent.Component?.PackageName ?? intent.Package ?? "device", Name = intent.Component?.ClassName ?? intent.Action }
            };
        }
    }
}

namespace Android.Content.Res
{
    public enum Orientation
    {
        Portrait = 1,
        Landscape = 2
    }

    public class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; } = Orientation.Portrait;
    }

    /// <summary>
    /// The app's resource values. ValueLoader gives the text of a value resource by id (as
    /// written in res/values: "48dp", "#FF0000", a string), set by the app's build.
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        public static Resources System { get; } = new Resources();

        public static Func<int, string> ValueLoader { get; set; }

        /// <summary>The ids of names, as Resource.* holds them: (name, type) to id; set by the app's build.</summary>
        public static Func<string, string, int> IdentifierLoader { get; set; }

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        public Configuration Configuration { get; } = new Configuration();

        string Value(int id)
        {
            var value = ValueLoader?.Invoke(id);
            if (value == null)
            {
                throw new NotFoundException("Resource ID #0x" + id.ToString("x"));
            }
            return value;
        }

        /// <summary>A dimension in pixels: dp and sp are scaled by the density.</summary>
        public float GetDimension(int id)
        {
            var text = Value(id).Trim();
            var number = text.TrimEnd('a', 'b', 'c', 'd', 'e', 'f', 'g', 'h', 'i', 'j', 'k', 'l', 'm', 'n', 'o', 'p', 'q', 'r', 's', 't', 'u', 'v', 'w', 'x', 'y', 'z');
            var unit = text.Substring(number.Length);
            var value = float.Parse(number, CultureInfo.InvariantCulture);
            switch (unit)
            {
                case "dp":
                case "dip":
                case "sp":
                    return value * DisplayMetrics.Density;
                default:
                    return value;
            }
        }

        public int GetIdentifier(string name, string defType, string defPackage)
        {
            return IdentifierLoader?.Invoke(name, defType) ?? 0;
        }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }

    public class ColorStateList : Java.Lang.Object
    {
        ColorStateList(Android.Graphics.Color color)
        {
            DefaultColor = color;
        }

        /// <summary>Colours by view state: colors[i] applies where states[i] holds; the last is the default.</summary>
        public ColorStateList(int[][] states, int[] colors)
        {
            States = states;
            Colors = colors;
            DefaultColor = new Android.Graphics.Color(colors.Length == 0 ? 0 : colors[colors.Length - 1]);
        }

        public int[][] States { get; }

        public int[] Colors { get; }

        public Android.Graphics.Color DefaultColor { get; }

        public static ColorStateList ValueOf(Android.Graphics.Color color)
        {
            return new ColorStateList(color);
        }
    }

    /// <summary>The app's assets: files under Root (the app's Assets folder by default).</summary>
    public class AssetManager : Java.Lang.Object
    {
        public static string Root { get; set; } = Path.Combine(AppContext.BaseDirectory, "Assets");

        public Stream Open(string fileName)
        {
            return File.OpenRead(Path.Combine(Root, fileName));
        }
    }
}

namespace Android.Content
{
    /// <summary>
    /// Opens what a URI names. file: URIs and content: URIs made by FileProvider name files;
    /// Query answers a row with the file's name, size and path.
    /// </summary>
    public class ContentResolver : Java.Lang.Object
    {
        readonly Dictionary<string, HashSet<string>> grants = new Dictionary<string, HashSet<string>>();

        /// <summary>The file path a URI names, or null when it names none.</summary>
        public static string PathOf(Android.Net.Uri uri)
        {
            var text = uri?.ToString();
            if (text == null)
            {
                return null;
            }
            if (text.StartsWith("content://"))
            {
                return AndroidX.Core.Content.FileProvider.PathOf(uri);
            }
            return uri.Path;
        }

        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            var path = PathOf(uri);
            if (path == null || !File.Exists(path))
            {
                throw new Java.IO.FileNotFoundException("No content provider: " + uri);
            }
            return File.OpenRead(path);
        }

        public string GetType(Android.Net.Uri uri)
        {
            return Android.Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(Path.GetExtension(PathOf(uri) ?? "").TrimStart('.'));
        }

        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var path = PathOf(uri);
            if (path == null || !File.Exists(path))
            {
                return null;
            }
            var all = new[] { Android.Provider.IOpenableColumns.DisplayName, Android.Provider.IOpenableColumns.Size, "_data", "mime_type" };
            var values = new object[] { Path.GetFileName(path), new FileInfo(path).Length, path, GetType(uri) };
            var columns = projection ?? all;
            var row = new object[columns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                var index = Array.IndexOf(all, columns[i]);
                row[i] = index < 0 ? null : values[index];
            }
            var cursor = new MatrixCursor(columns);
            cursor.AddRow(row);
            return cursor;
        }

        internal void Grant(string toPackage, Android.Net.Uri uri)
        {
            lock (grants)
            {
                if (!grants.TryGetValue(toPackage ?? "", out var set))
                {
                    grants[toPackage ?? ""] = set = new HashSet<string>();
                }
                set.Add(uri.ToString());
            }
        }
    }
}
