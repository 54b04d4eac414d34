/*
 * Implements IHardwareSecurity and is registered as a Xamarin.Forms dependency. Each check reads
 * device state. One looks for an su binary or superuser process or app, and one matches Build
 * properties against emulator values. Others test whether the app is debuggable, whether a
 * debugger is attached, and whether either of two hooking packages is installed. Every check
 * returns on its first match. IsDebuggable, IsDebuggerConnected and IsHooked are public methods
 * beyond the two the interface declares.
 */
using System;
using Android.App;
using Android.OS;
using Java.IO;
using System.Linq;
using Java.Lang;
using Android.Content.PM;
using System.Collections.Generic;

using Android.Util;
using System.IO;

using Xamarin.Forms;


[assembly: Xamarin.Forms.Dependency(typeof(CaptivatePrime.Droid.CheckHardware))]

namespace CaptivatePrime.Droid
{
    public class CheckHardware : IHardwareSecurity
    {
        public bool IsJailBreaked()
        {
            // These fixed directories are searched first for an su file, and a hit in any of them
            // returns true at once.
            var paths = new List<string> { "/sbin", "/system/bin", "/system/xbin", "/data/local/xbin", "/data/local/bin", "/system/sd/xbin", "/system/bin/failsafe", "/data/local" };

            foreach (var path in paths)
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(path, "su")))
                {
                    return true;
                }
            }

            // Next, every directory on PATH is searched for su in the same way.
            var enviromentPath = System.Environment.GetEnvironmentVariable("PATH").Split(':');

            foreach (var path in enviromentPath)
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(path, "su")))
                {
                    return true;
                }
            }

            // Running process names are checked for the substrings supersu and superuser. The
            // Superuser.apk file check runs only when this process list is not null.
            var processes = Android.App.ActivityManager.FromContext(Xamarin.Forms.Forms.Context).RunningAppProcesses;
            if (processes != null)
            {
                foreach (var processInfo in processes)
                {
                    if(processInfo.ProcessName.Contains("supersu"))
                    {
                        return true;
                    }
                    if (processInfo.ProcessName.Contains("superuser"))
                    {
                        return true;
                    }
                }
                if (System.IO.File.Exists("/system/app/Superuser.apk"))
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsInEmulator()
        {

            // Despite its name, this holds Build.Tags, which the final test-keys term reads.
            string fingerPrint = Build.Tags;

            // Because && binds tighter than ||, the first term needs both brand and device to
            // start with generic, and the vbox term needs both vbox and 86 in Hardware. Any other
            // single match returns true. For example, Product "sdk_x86" already matches at the
            // "sdk" term.
            return
            Build.Brand.StartsWith("generic")
            && Build.Device.StartsWith("generic")
            || Build.Fingerprint.StartsWith("generic")
            || Build.Fingerprint.StartsWith("unknown")
            || Build.Hardware.Contains("goldfish")
            || Build.Hardware.Contains("ranchu")
            || Build.Model.Contains("google_sdk")
            || Build.Model.Contains("Emulator")
            || Build.Model.Contains("Android SDK built for x86")
            || Build.Host.Contains("genymobile")
            || Build.Manufacturer.ToLowerInvariant().Contains("genymotion")
            || Build.Product.Contains("sdk_google")
            || Build.Product.Contains("google_sdk")
            || Build.Product.Contains("sdk")
            || Build.Product.Contains("sdk_x86")
            || Build.Product.Contains("vbox86p")
            || Build.Product.Contains("emulator")
            || Build.Product.Contains("simulator")
            || Build.Display.ToLowerInvariant().Contains("xamarin")
            || Build.Hardware.Contains("vsemu")
            || Build.Hardware.Contains("vbox") && Build.Hardware.Contains("86")
            || Build.Display.Contains("andy") || Build.Hardware.Contains("andy") || fingerPrint.Contains("test-keys");
        }

        public bool IsDebuggable()
        {
            // The mask isolates the Debuggable bit of the application flags. A zero result means
            // the bit is clear.
            if ((Xamarin.Forms.Forms.Context.ApplicationContext.ApplicationInfo.Flags & ApplicationInfoFlags.Debuggable) == 0)
            {
                return false;
            }
            return true;
            
        }

        public bool IsDebuggerConnected()
        {
            if (Android.OS.Debug.IsDebuggerConnected)
            {
                return true;
            }
            return false;
        }

        public bool IsHooked()
        {
            // Lists installed applications and returns true on an exact package-name match with
            // either of the two packages below.
            var packages = Xamarin.Forms.Forms.Context.PackageManager.GetInstalledApplications(PackageInfoFlags.MetaData);
            foreach (ApplicationInfo p in packages)
            {
                if (p.PackageName == "de.robv.android.xposed.installer")
                {
                    return true;
                }
                if (p.PackageName == "com.saurik.substrate")
                {
                    return true;
                }
            }
            return false;
        }
    }
}
