/*
 * Pairs a key with any stored object. When the garbage collector finalizes the pair, it removes
 * that key from the shared Helper.Instance.objectStore.
 */
using CaptivatePrime.Utils;

namespace CaptivatePrime.Model
{
    public class GCObject
    {
        private string _key;
        public string Key
        { 
            get
            {
                return _key;
            }

            set
            {
                _key = value;
            }
        }

        private object _storeObj;
        public object StoreObj
        {
            get
            {
                return _storeObj;
            }

            set
            {
                _storeObj = value;
            }
        }

        public GCObject (string key,object obj)
        {
            Key = key;
            StoreObj = obj;
        }

        ~GCObject()
        {
            // The finalizer runs on the GC's finalizer thread at an unpredictable time, so the
            // removal is locked on the store. The result of TryRemove is discarded, so an absent
            // key is simply ignored.
            lock (Helper.Instance.objectStore)
            {
                Helper.Instance.objectStore.TryRemove(Key, out _);
            }
        }
    }
}
