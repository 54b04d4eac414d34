/*
 * One row of the app's local key/value store: a key, its JSON value and the number of entries
 * counted under that key.
 */
namespace CaptivatePrime.Model
{
    public class CacheData
    {
        public string key { get; set; }

        public string value { get; set; }

        public int Count { get; set; }
    }
}
