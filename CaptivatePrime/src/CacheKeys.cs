/*
 * Keys of values kept in the local cache.
 */
namespace CaptivatePrime
{
    public static class CacheKeys
    {
        /// <summary>
        /// The signed-in user's access token, under the name Authorize stores it.
        /// </summary>
        public const string AccessToken = "accessToken";
    }
}
