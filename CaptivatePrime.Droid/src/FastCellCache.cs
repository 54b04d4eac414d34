/*
 * Keeps, for each native list, the row views that FastCellRenderer made and the FastCell each was
 * made for, so that a recycled row is rebound to a new item instead of being rendered again.
 * MainActivity hands the instance to the shared code, which flushes it when every row must be
 * rebuilt.
 */
using System.Collections.Generic;
using Android.Views;
using CaptivatePrime.Utils;

namespace CaptivatePrime.Droid
{
    public class FastCellCache : IFastCellCache
    {
        public static FastCellCache Instance { get; } = new FastCellCache();

        readonly Dictionary<ViewGroup, ListCache> caches = new Dictionary<ViewGroup, ListCache>();

        FastCellCache()
        {
        }

        /// <summary>The cache of one list, made on first use.</summary>
        public ListCache GetCellCache(ViewGroup list)
        {
            lock (caches)
            {
                if (!caches.TryGetValue(list, out var cache))
                {
                    cache = new ListCache();
                    caches[list] = cache;
                }
                return cache;
            }
        }

        public void FlushAllCaches()
        {
            lock (caches)
            {
                foreach (var cache in caches.Values)
                {
                    cache.Flush();
                }
                caches.Clear();
            }
        }

        public class ListCache
        {
            readonly Dictionary<View, FastCell> cells = new Dictionary<View, FastCell>();

            public bool IsCached(View view)
            {
                return cells.ContainsKey(view);
            }

            public void CacheCell(FastCell cell, View view)
            {
                cells[view] = cell;
            }

            /// <summary>
            /// The row shows the cell it was made for: that cell takes the new item's binding
            /// context, so the row now shows the new item.
            /// </summary>
            public void RecycleCell(View view, FastCell newCell)
            {
                var cell = cells[view];
                if (!ReferenceEquals(cell, newCell))
                {
                    cell.BindingContext = newCell.BindingContext;
                }
            }

            internal void Flush()
            {
                cells.Clear();
            }
        }
    }
}
