/* Stand-in for FFImageLoading.Cache.CacheType: which caches a CachedImage may use. */
namespace FFImageLoading.Cache
{
    public enum CacheType
    {
        All,
        Disk
    }
}
