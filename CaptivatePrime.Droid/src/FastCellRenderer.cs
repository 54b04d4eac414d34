/*
 * Renders FastCell items in Xamarin.Forms lists on Android, reusing native row views through a
 * per-parent cache instead of rebuilding them. GetCellCore either rebinds a recycled view from the
 * cache to the new cell, or lets the base ViewCellRenderer build a view and then caches it.
 * NativeCell is a ViewGroup that hosts the Android renderer of a FastCell's Forms view. Its own
 * OnLayout does nothing, so it lays out that Forms tree itself whenever its size changes.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using XColor = Xamarin.Forms.Color;
using CaptivatePrime.Utils;

using CaptivatePrime.Droid;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(FastCell), typeof(FastCellRenderer))]

namespace CaptivatePrime.Droid
{
    public class FastCellRenderer : ViewCellRenderer
    {
        public FastCellRenderer()
        {
        }

        public FastCellRenderer(IntPtr handle, JniHandleOwnership transfer) : base()
        {
        }

        protected override Android.Views.View GetCellCore(global::Xamarin.Forms.Cell item, Android.Views.View convertView,
                                                          ViewGroup parent, Context context)
        {
            var cache = FastCellCache.Instance.GetCellCache(parent);
            var fastCell = item as FastCell;
            var reusedView = convertView;

            // A recycled view is reused only if this cache holds it. It is then rebound to the new
            // cell and returned without running the base renderer.
            if (reusedView != null && cache.IsCached(reusedView))
            {
                cache.RecycleCell(reusedView, fastCell);
                return reusedView;
            }

            // PrepareCell runs once per cell, before the base renderer first builds its view.
            if (!fastCell.IsInitialized)
                fastCell.PrepareCell();

            reusedView = base.GetCellCore(fastCell, convertView, parent, context);
            cache.CacheCell(fastCell, reusedView);

            return reusedView;
        }

    }

    sealed partial class NativeCell : ViewGroup
    {
        public NativeCell(Context context, FastCell fastCell) : base(context)
        {
            FastCell = fastCell;
            fastCell.PrepareCell();

            var renderer = Xamarin.Forms.Platform.Android.Platform.CreateRendererWithContext(fastCell.View, Android.App.Application.Context);

            AddView(renderer.View);
        }

        public FastCell FastCell { get; set; }

        /// <summary>
        /// Left empty because child positions come from the Forms layout pass in OnSizeChanged, not
        /// from Android layout.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b) { }

        Size _lastSize;
        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);

            var size = new Size(w, h);

            // _lastSize starts as Size.Zero, so the first call always lays out. For example, going
            // from 0x0 to 320x88 lays out, and a later 320x88 is skipped. The size is recorded
            // even when the view is not a Forms layout.
            if (_lastSize.Equals(Size.Zero) || !_lastSize.Equals(size))
            {
                var formsLayout = (FastCell.View as Xamarin.Forms.Layout<Xamarin.Forms.View>);
                if (formsLayout != null)
                {
                    formsLayout.Layout(new Rectangle(0, 0, w, h));
                    formsLayout.ForceLayout();

                    FixChildLayouts(formsLayout);
                }
                _lastSize = size;
            }
        }

        /// <summary>
        /// Nested Forms layouts keep the child positions of their last pass; each one is made to
        /// lay its children out again within the bounds that it has now.
        /// </summary>
        void FixChildLayouts(Xamarin.Forms.Layout<Xamarin.Forms.View> layout)
        {
            foreach (var child in layout.Children)
            {
                if (child is Xamarin.Forms.Layout<Xamarin.Forms.View> childLayout)
                {
                    childLayout.ForceLayout();
                    FixChildLayouts(childLayout);
                }
            }
        }
    }
}
