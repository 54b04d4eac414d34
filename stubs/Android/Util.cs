/*
 * Stand-in for Android.Util of Mono.Android: the screen metrics of the phone played, the unit
 * types, the log (to standard error) and a least-recently-used cache.
 */
using System;
using System.Collections.Generic;

namespace Android.Util
{
    /// <summary>A 1080 by 2400 screen at 420 dpi, unless set otherwise.</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 2400;
        public float Density { get; set; } = 2.625f;
    }

    public enum ComplexUnitType
    {
        Dip = 1
    }

    public static class Log
    {
        public static int Debug(string tag, string msg)
        {
            Console.Error.WriteLine("D/" + tag + ": " + msg);
            // This always returns 0; Android's Log returns the number of bytes written.
            return 0;
        }

        public static int Error(string tag, string msg)
        {
            Console.Error.WriteLine("E/" + tag + ": " + msg);
            return 0;
        }
    }

    /// <summary>Keeps up to MaxSize entries (by SizeOf), dropping the least recently used.</summary>
    public class LruCache : Java.Lang.Object
    {
        readonly LinkedList<KeyValuePair<Java.Lang.Object, Java.Lang.Object>> order = new LinkedList<KeyValuePair<Java.Lang.Object, Java.Lang.Object>>();
        readonly Dictionary<string, LinkedListNode<KeyValuePair<Java.Lang.Object, Java.Lang.Object>>> map = new Dictionary<string, LinkedListNode<KeyValuePair<Java.Lang.Object, Java.Lang.Object>>>();

        public LruCache(int maxSize)
        {
            MaxSize = maxSize;
        }

        public int MaxSize { get; }

        public int Size { get; private set; }

        protected virtual int SizeOf(Java.Lang.Object key, Java.Lang.Object value)
        {
            return 1;
        }

        /// <summary>Told when an entry leaves: evicted for room, or removed or replaced.</summary>
        protected virtual void EntryRemoved(bool evicted, Java.Lang.Object key, Java.Lang.Object oldValue, Java.Lang.Object newValue)
        {
        }

        static string KeyOf(Java.Lang.Object key)
        {
            // Keys are matched here by their ToString text, and a null key becomes the empty
            // string. Android's LruCache compares keys by equals and hash code, and it throws on a
            // null key or value.
            return key?.ToString() ?? "";
        }

        public Java.Lang.Object Get(Java.Lang.Object key)
        {
            lock (map)
            {
                if (!map.TryGetValue(KeyOf(key), out var node))
                {
                    return null;
                }
                order.Remove(node);
                order.AddFirst(node);
                return node.Value.Value;
            }
        }

        public Java.Lang.Object Put(Java.Lang.Object key, Java.Lang.Object value)
        {
            lock (map)
            {
                Java.Lang.Object previous = null;
                if (map.TryGetValue(KeyOf(key), out var old))
                {
                    previous = old.Value.Value;
                    Size -= SizeOf(old.Value.Key, previous);
                    order.Remove(old);
                    EntryRemoved(false, key, previous, value);
                }
                var node = order.AddFirst(new KeyValuePair<Java.Lang.Object, Java.Lang.Object>(key, value));
                map[KeyOf(key)] = node;
                Size += SizeOf(key, value);
                while (Size > MaxSize && order.Count > 0)
                {
                    var last = order.Last;
                    order.RemoveLast();
                    map.Remove(KeyOf(last.Value.Key));
                    Size -= SizeOf(last.Value.Key, last.Value.Value);
                    EntryRemoved(true, last.Value.Key, last.Value.Value, null);
                }
                return previous;
            }
        }
    }
}
