/*
 * Stand-in additions for Android.Widget lists, for a device that shows them: an adapter's
 * data-set-changed notice (what a list view observes) and whether a list takes item clicks.
 */
using System;

namespace Android.Widget
{
    public abstract partial class BaseAdapter
    {
        /// <summary>Raised by NotifyDataSetChanged, as a list view's observer hears it.</summary>
        public event EventHandler DataSetChanged
        {
            add { Changed += value; }
            remove { Changed -= value; }
        }
    }

    public abstract partial class AdapterView
    {
        /// <summary>Whether a tap on a row reaches an ItemClick handler.</summary>
        public bool HasItemClick => ItemClick != null;
    }
}
