/*
 * Stand-in for Android.Widget of Mono.Android: text views, buttons, images, layouts, lists with
 * their adapters and filters, and toasts. Each keeps what is set on it; lists ask their adapter
 * for rows when Rows is read, so a device can show them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        string text = "";

        public TextView(Context context) : base(context)
        {
        }

        public virtual string Text
        {
            get => text;
            set
            {
                var before = text;
                text = value ?? "";
                TextFormattedValue = null;
                // Watchers hear only a real change here. Android's setText notifies text watchers
                // on every call, even with the same text, and it also raises BeforeTextChanged,
                // which this stub has no event for.
                if (before != text)
                {
                    TextChanged?.Invoke(this, new TextChangedEventArgs(new Java.Lang.String(text), 0, before.Length, text.Length));
                    AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(null));
                }
            }
        }

        Java.Lang.ICharSequence TextFormattedValue { get; set; }

        /// <summary>The text with its spans, when it was set with spans.</summary>
        public Java.Lang.ICharSequence TextFormatted
        {
            get => TextFormattedValue ?? new Java.Lang.String(text);
            set
            {
                Text = value?.ToString();
                TextFormattedValue = value;
            }
        }

        public string Hint { get; set; }

        public float TextSize { get; set; } = 14;

        public int MaxLines { get; set; } = int.MaxValue;

        public TextUtils.TruncateAt Ellipsize { get; set; }

        public Typeface Typeface { get; private set; }

        public TypefaceStyle TypefaceStyle { get; private set; }

        public Color CurrentTextColor { get; private set; }

        public Color CurrentHintTextColor { get; private set; }

        public Color LinkTextColor { get; private set; }

        public IMovementMethod MovementMethod { get; set; }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;

        public void SetText(string value, BufferType type)
        {
            Text = value;
        }

        public void SetText(Java.Lang.ICharSequence value, BufferType type)
        {
            TextFormatted = value;
        }

        public void SetTextColor(Color color)
        {
            CurrentTextColor = color;
        }

        public void SetHintTextColor(Color color)
        {
            CurrentHintTextColor = color;
        }

        public void SetLinkTextColor(Color color)
        {
            LinkTextColor = color;
        }

        public void SetTextSize(ComplexUnitType unit, float size)
        {
            // The unit is ignored and the size is kept as given. Android converts it to pixels, so
            // its TextSize reads back in pixels.
            TextSize = size;
        }

        public void SetTypeface(Typeface typeface, TypefaceStyle style)
        {
            Typeface = typeface;
            TypefaceStyle = style;
        }

        public void SetMaxLines(int maxLines)
        {
            MaxLines = maxLines;
        }

        public void SetSingleLine(bool singleLine)
        {
            MaxLines = singleLine ? 1 : int.MaxValue;
        }

        public enum BufferType
        {
            Spannable = 1
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class CompoundButton : Button
    {
        bool isChecked;

        public CompoundButton(Context context) : base(context)
        {
        }

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                {
                    return;
                }
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                (Parent as RadioGroup)?.ChildChecked(this);
            }
        }

        public ColorStateList ButtonTintList { get; set; }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public virtual void Toggle()
        {
            Checked = !Checked;
        }

        /// <summary>A tap checks the button, then runs the click handlers.</summary>
        public override bool PerformClick()
        {
            Toggle();
            return base.PerformClick();
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context)
        {
        }

        /// <summary>A radio button is only checked by a tap, never unchecked.</summary>
        public override void Toggle()
        {
            if (!Checked)
            {
                Checked = true;
            }
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public GravityFlags Gravity { get; private set; }

        public void SetGravity(GravityFlags gravity)
        {
            Gravity = gravity;
        }
    }

    /// <summary>The only child is kept checked: checking one unchecks the others.</summary>
    public class RadioGroup : LinearLayout
    {
        public RadioGroup(Context context) : base(context)
        {
        }

        public int CheckedRadioButtonId { get; private set; } = NoId;

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        internal void ChildChecked(CompoundButton button)
        {
            if (!button.Checked)
            {
                return;
            }
            for (int i = 0; i < ChildCount; i++)
            {
                // Any CompoundButton child is unchecked here, not only radio buttons as in
                // Android's RadioGroup.
                if (GetChildAt(i) is CompoundButton other && other != button)
                {
                    other.Checked = false;
                }
            }
            CheckedRadioButtonId = button.Id;
            CheckedChange?.Invoke(this, new CheckedChangeEventArgs(button.Id));
        }

        public void ClearCheck()
        {
            for (int i = 0; i < ChildCount; i++)
            {
                if (GetChildAt(i) is CompoundButton button)
                {
                    button.Checked = false;
                }
            }
            // No CheckedChange is raised here. Android's clearCheck reports a checked id of -1 to
            // its listener.
            CheckedRadioButtonId = NoId;
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(int checkedId)
            {
                CheckedId = checkedId;
            }

            public int CheckedId { get; }
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        /// <summary>What the view shows: a drawable, a bitmap, a resource or a uri.</summary>
        public Drawable Drawable { get; private set; }

        public int ImageResource { get; private set; }

        public Android.Net.Uri ImageUri { get; private set; }

        public void SetImageDrawable(Drawable drawable)
        {
            Drawable = drawable;
        }

        public void SetImageBitmap(Bitmap bitmap)
        {
            Drawable = bitmap == null ? null : new BitmapDrawable(bitmap);
        }

        public void SetImageResource(int resId)
        {
            ImageResource = resId;
            // No resource is loaded: the drawable is a placeholder that only holds the id, unlike
            // Android, which inflates the resource.
            Drawable = new ResourceImage(resId);
        }

        public void SetImageURI(Android.Net.Uri uri)
        {
            ImageUri = uri;
            // Only the uri's path is read, as a file. Android also resolves content and resource
            // uris through a content resolver.
            Drawable = uri == null ? null : new BitmapDrawable(BitmapFactory.DecodeFile(uri.Path));
        }

        public GravityFlags ForegroundGravity { get; private set; }

        public void SetForegroundGravity(GravityFlags gravity)
        {
            ForegroundGravity = gravity;
        }

        sealed class ResourceImage : Drawable
        {
            public ResourceImage(int resId)
            {
                ResourceId = resId;
            }

            public int ResourceId { get; }
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        public int Progress { get; set; }

        public ColorStateList ProgressTintList { get; set; }
    }

    public enum ToastLength
    {
        /// <summary>
        /// Only Long is defined. Android's ToastLength also has Short, which is 0.
        /// </summary>
        Long = 1
    }

    /// <summary>A short message; the ones shown are kept in Shown, newest last.</summary>
    public class Toast : Java.Lang.Object
    {
        Toast(Context context, string text, ToastLength duration)
        {
            Context = context;
            Text = text;
            Duration = duration;
        }

        public static List<Toast> Shown { get; } = new List<Toast>();

        public Context Context { get; }

        public string Text { get; }

        public ToastLength Duration { get; }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(context, text, duration);
        }

        public GravityFlags Gravity { get; private set; }

        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset)
        {
            // The offsets are ignored. Android keeps them to place the toast.
            Gravity = gravity;
        }

        public void Show()
        {
            lock (Shown)
            {
                // Nothing is drawn on screen: the toast is only added to Shown and stays there,
                // with no timeout as on a device.
                Shown.Add(this);
            }
        }
    }

    public interface IAdapter : IJavaObject
    {
        int Count { get; }
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public interface IListAdapter : IAdapter
    {
    }

    /// <summary>A list adapter. Observers are told of changes by NotifyDataSetChanged.</summary>
    public abstract partial class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        internal event EventHandler Changed;

        protected BaseAdapter()
        {
        }

        public abstract int Count { get; }

        public abstract Java.Lang.Object GetItem(int position);

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public virtual bool IsEnabled(int position)
        {
            return true;
        }

        public virtual void NotifyDataSetChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>An adapter over typed items: the indexer gives each.</summary>
    public abstract class BaseAdapter<T> : BaseAdapter
    {
        protected BaseAdapter()
        {
        }

        public abstract T this[int position] { get; }

        public override Java.Lang.Object GetItem(int position)
        {
            var item = this[position];
            return item as Java.Lang.Object ?? (item == null ? null : new JavaObjectHolder(item));
        }

        sealed class JavaObjectHolder : Java.Lang.Object
        {
            readonly object value;

            public JavaObjectHolder(object value)
            {
                this.value = value;
            }

            public override string ToString()
            {
                return value.ToString();
            }
        }
    }

    /// <summary>An adapter over a list of items, each shown as its text in a TextView.</summary>
    public partial class ArrayAdapter<T> : BaseAdapter<T>
    {
        readonly List<T> items;

        public ArrayAdapter(Context context, int resource, IList<T> objects)
        {
            Context = context;
            this.resource = resource;
            items = new List<T>(objects);
        }

        public Context Context { get; }

        readonly int resource;

        public override int Count => items.Count;

        public override T this[int position] => items[position];

        public override long GetItemId(int position)
        {
            return position;
        }

        public new T GetItem(int position)
        {
            return items[position];
        }

        public void AddAll(ICollection<T> collection)
        {
            items.AddRange(collection);
            NotifyDataSetChanged();
        }

        public void Clear()
        {
            items.Clear();
            NotifyDataSetChanged();
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // The layout resource passed to the constructor is ignored and a plain TextView is
            // built. Android inflates that resource and fills its TextView.
            var view = convertView as TextView ?? new TextView(Context);
            view.Text = items[position]?.ToString();
            return view;
        }
    }

    public interface IFilterable : IJavaObject
    {
        Filter Filter { get; }
    }

    /// <summary>Filters an adapter's items: PerformFiltering, then PublishResults.</summary>
    public abstract class Filter : Java.Lang.Object
    {
        protected abstract FilterResults PerformFiltering(Java.Lang.ICharSequence constraint);

        protected abstract void PublishResults(Java.Lang.ICharSequence constraint, FilterResults results);

        public class FilterResults : Java.Lang.Object
        {
        }
    }

    public enum ScrollState
    {
    }

    public abstract partial class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context)
        {
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        /// <summary>What a tap on row position does.</summary>
        public bool PerformItemClick(View view, int position, long id)
        {
            if (ItemClick == null)
            {
                return false;
            }
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
    }

    /// <summary>A scrolling list of its adapter's rows.</summary>
    public abstract class AbsListView : AdapterView
    {
        IListAdapter adapter;
        IOnScrollListener scrollListener;

        protected AbsListView(Context context) : base(context)
        {
        }

        public virtual IListAdapter Adapter
        {
            get => adapter;
            set => adapter = value;
        }

        public IRecyclerListener RecyclerListener { get; private set; }

        public int Count => adapter?.Count ?? 0;

        public void SetOnScrollListener(IOnScrollListener listener)
        {
            // The listener is only stored. Android calls its OnScroll right away when a listener
            // is set.
            scrollListener = listener;
        }

        public void SetRecyclerListener(IRecyclerListener listener)
        {
            RecyclerListener = listener;
        }

        /// <summary>The rows as the adapter builds them now, for a device to show.</summary>
        public IList<View> Rows
        {
            get
            {
                var rows = new List<View>();
                for (int i = 0; i < Count; i++)
                {
                    // Each read builds new rows, with null as convertView, so no view is reused.
                    rows.Add(adapter.GetView(i, null, this));
                }
                return rows;
            }
        }

        public interface IOnScrollListener : IJavaObject
        {
            void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount);
            void OnScrollStateChanged(AbsListView view, ScrollState scrollState);
        }

        public interface IRecyclerListener : IJavaObject
        {
            void OnMovedToScrapHeap(View view);
        }
    }

    public class ListView : AbsListView
    {
        public ListView(Context context) : base(context)
        {
        }
    }

    /// <summary>A search box: typing calls QueryTextChange, submitting calls QueryTextSubmit.</summary>
    public class SearchView : LinearLayout
    {
        public SearchView(Context context) : base(context)
        {
        }

        public string Query { get; private set; } = "";

        public string QueryHint { get; set; }

        public bool Iconified { get; set; } = true;

        public event EventHandler<QueryTextChangeEventArgs> QueryTextChange;

        public event EventHandler<QueryTextSubmitEventArgs> QueryTextSubmit;

        public event EventHandler<CloseEventArgs> Close;

        public void SetQuery(string query, bool submit)
        {
            Query = query ?? "";
            QueryTextChange?.Invoke(this, new QueryTextChangeEventArgs(false, Query));
            // Android raises QueryTextSubmit only for a query that is not empty after trimming,
            // and QueryTextChange only when the text differs from the last one. This stub raises
            // both regardless.
            if (submit)
            {
                QueryTextSubmit?.Invoke(this, new QueryTextSubmitEventArgs(false, Query));
            }
        }

        public Android.Text.InputTypes InputType { get; private set; }

        public void SetInputType(Android.Text.InputTypes type)
        {
            InputType = type;
        }

        public void SetQueryHint(string hint)
        {
            QueryHint = hint;
        }

        public void SetOnQueryTextFocusChangeListener(IOnFocusChangeListener listener)
        {
            // The listener is set on the SearchView itself. Android sets it on the query text
            // field inside.
            SetOnFocusChangeListener(listener);
        }

        public void SetIconifiedByDefault(bool iconified)
        {
            Iconified = iconified;
        }

        public void CloseSearch()
        {
            Close?.Invoke(this, new CloseEventArgs(false));
        }

        public class QueryTextChangeEventArgs : EventArgs
        {
            public QueryTextChangeEventArgs(bool handled, string newText)
            {
                Handled = handled;
                NewText = newText;
            }

            public bool Handled { get; set; }
            public string NewText { get; }
        }

        public class QueryTextSubmitEventArgs : EventArgs
        {
            public QueryTextSubmitEventArgs(bool handled, string query)
            {
                Handled = handled;
                Query = query;
            }

            public bool Handled { get; set; }
            public string Query { get; }
        }

        public class CloseEventArgs : EventArgs
        {
            public CloseEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }
    }

    /// <summary>A video player view: keeps its source and whether it plays.</summary>
    public class VideoView : View
    {
        Android.Media.MediaPlayer.IOnPreparedListener preparedListener;

        public VideoView(Context context) : base(context)
        {
        }

        public Android.Net.Uri VideoUri { get; private set; }

        public MediaController MediaController { get; private set; }

        public bool IsPlaying { get; private set; }

        public int CurrentPosition { get; private set; }

        public Android.Media.MediaPlayer.IOnErrorListener ErrorListener { get; private set; }

        public void SetVideoURI(Android.Net.Uri uri)
        {
            VideoUri = uri;
            // The prepared listener is called at once, on this thread, with a new player. A
            // listener set after this call is never called, unlike Android, which prepares
            // asynchronously and calls it once the video is ready.
            preparedListener?.OnPrepared(new Android.Media.MediaPlayer());
        }

        public void SetMediaController(MediaController controller)
        {
            MediaController = controller;
        }

        public void SetOnPreparedListener(Android.Media.MediaPlayer.IOnPreparedListener listener)
        {
            preparedListener = listener;
        }

        public void SetOnErrorListener(Android.Media.MediaPlayer.IOnErrorListener listener)
        {
            ErrorListener = listener;
        }

        public void Start()
        {
            IsPlaying = true;
        }

        public void Pause()
        {
            IsPlaying = false;
        }

        /// <summary>Stops the video: a playing one has reached its end, so Completion is raised.</summary>
        public void StopPlayback()
        {
            var was = IsPlaying;
            IsPlaying = false;
            CurrentPosition = 0;
            if (was)
            {
                // Android's stopPlayback raises no completion event; this stub raises it for a
                // video that was playing.
                Completion?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler Completion;

        public void SeekTo(int msec)
        {
            CurrentPosition = msec;
        }
    }

    public class MediaController : FrameLayout
    {
        public MediaController(Context context) : base(context)
        {
        }

        public View AnchorView { get; private set; }

        public bool IsShowing { get; private set; }

        public void SetAnchorView(View view)
        {
            AnchorView = view;
        }

        public void Show(int timeout)
        {
            // The timeout is ignored and the controller stays shown. Android hides it after that
            // many milliseconds, or keeps it shown for 0.
            IsShowing = true;
        }
    }

    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }

        public string Title { get; set; }
    }
}
