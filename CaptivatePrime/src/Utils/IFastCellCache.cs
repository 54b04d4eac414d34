/*
 * Lets callers clear every cached cell through one method.
 */
namespace CaptivatePrime.Utils
{
    public interface IFastCellCache
    {
        void FlushAllCaches();
    }
}
