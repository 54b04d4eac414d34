/*
 * Declares the root check and the emulator check that CheckHardware implements.
 */
namespace CaptivatePrime.Droid
{
    public interface IHardwareSecurity
    {
        bool IsJailBreaked();
        bool IsInEmulator();
    }
}
