/*
 * Declares calls that force landscape or portrait orientation, or reset it.
 */
namespace CaptivatePrime
{
    public interface IOrientationHandler
    {
        void ForceLandscape();
        void ForcePortrait();
        void ResetOrientation();
    }
}
