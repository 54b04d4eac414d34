/*
 * The Android implementations of the device services that 001 asks DependencyService for: the
 * locale (ILocalize), the screen density (IScreenResolutionService), the phone's model
 * (IDeviceInfo), its orientation (IDeviceOrientationService) and closing the app (CloseApplication).
 */
using System.Globalization;
using System.Threading;
using Android.App;
using Android.Content.Res;
using Android.OS;
using CaptivatePrime.Resources;
using Xamarin.Forms;

[assembly: Dependency(typeof(CaptivatePrime.Droid.Localize))]
[assembly: Dependency(typeof(CaptivatePrime.Droid.ScreenResolutionService))]
[assembly: Dependency(typeof(CaptivatePrime.Droid.DeviceInfoService))]
[assembly: Dependency(typeof(CaptivatePrime.Droid.DeviceOrientationService))]
[assembly: Dependency(typeof(CaptivatePrime.Droid.CloseApplicationService))]

namespace CaptivatePrime.Droid
{
    public class Localize : ILocalize
    {
        public CultureInfo GetCurrentCultureInfo()
        {
            return CultureInfo.CurrentUICulture;
        }

        /// <summary>
        /// The culture of a language code such as "fr_FR" or "de-DE"; an unknown region falls back
        /// to its language, and an unknown language to the phone's own.
        /// </summary>
        public CultureInfo GetCultureInfo(string netLanguage)
        {
            var name = netLanguage.Replace('_', '-');
            try
            {
                return new CultureInfo(name);
            }
            catch (CultureNotFoundException)
            {
                try
                {
                    return new CultureInfo(name.Split('-')[0]);
                }
                catch (CultureNotFoundException)
                {
                    return GetCurrentCultureInfo();
                }
            }
        }

        public void SetLocale(CultureInfo ci)
        {
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }
    }

    public class ScreenResolutionService : IScreenResolutionService
    {
        public double DevicePixelToDipConverter(double pixels)
        {
            return pixels / Android.App.Application.Context.Resources.DisplayMetrics.Density;
        }
    }

    public class DeviceInfoService : IDeviceInfo
    {
        public string Model => Build.Model;

        public string Manufacturer => Build.Manufacturer;
    }

    public class DeviceOrientationService : IDeviceOrientationService
    {
        public bool GetOrientationStatus()
        {
            return Android.App.Application.Context.Resources.Configuration.Orientation == Orientation.Portrait;
        }
    }

    public class CloseApplicationService : CloseApplication
    {
        public void CloseApp()
        {
            MainActivity.Instance.Finish();
        }
    }
}
