/*
 * Device services the immersive home page asks DependencyService for. The Android head registers
 * their implementations, as it does for IPlatformServices.
 */
namespace CaptivatePrime
{
    /// <summary>
    /// Converts a length in device pixels to device-independent units.
    /// </summary>
    public interface IScreenResolutionService
    {
        double DevicePixelToDipConverter(double pixels);
    }

    public interface IDeviceInfo
    {
        string Model { get; }

        string Manufacturer { get; }
    }

    /// <summary>
    /// GetOrientationStatus is true in portrait.
    /// </summary>
    public interface IDeviceOrientationService
    {
        bool GetOrientationStatus();
    }

    /// <summary>
    /// Closes the app, as Back on the home page does on Android.
    /// </summary>
    public interface CloseApplication
    {
        void CloseApp();
    }
}
