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

        public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public TextView(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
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

        public GravityFlags Gravity { get; set; }

        public Typeface Typeface { get; private set; }

        public TypefaceStyle TypefaceStyle { get; private set; }

        public Color CurrentTextColor { get; private set; }

        public Color CurrentHintTextColor { get; private set; }

        public Color LinkTextColor { get; private set; }

        public IMovementMethod MovementMethod { get; set; }

        public InputTypes InputType { get; set; }

        public bool LinksClickable { get; set; } = true;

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

        public void SetText(int resId)
        {
            Text = Context.Resources.GetString(resId);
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

        public void SetLines(int lines)
        {
            MaxLines = lines;
        }

        public void SetGravity(GravityFlags gravity)
        {
            Gravity = gravity;
        }

        public void SetInputType(InputTypes type)
        {
            InputType = type;
        }

        public enum BufferType
        {
            Normal = 0,
            Spannable = 1,
            Editable = 2
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public EditText(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public void SetSelection(int index)
        {
            SelectionStart = index;
        }

        public int SelectionStart { get; private set; }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }

        public Button(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public Button(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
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

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context)
        {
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

        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public Orientation Orientation { get; set; }

        public GravityFlags Gravity { get; private set; }

        public void SetGravity(GravityFlags gravity)
        {
            Gravity = gravity;
        }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public LayoutParams(int width, int height, float weight) : base(width, height)
            {
                Weight = weight;
            }

            public float Weight { get; set; }

            public GravityFlags Gravity { get; set; }
        }
    }

    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1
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

        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public FrameLayout(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public GravityFlags Gravity { get; set; }
        }
    }

    public enum LayoutRules
    {
        LeftOf = 0,
        RightOf = 1,
        Above = 2,
        Below = 3,
        AlignParentLeft = 9,
        AlignParentTop = 10,
        AlignParentRight = 11,
        AlignParentBottom = 12,
        CenterInParent = 13,
        CenterHorizontal = 14,
        CenterVertical = 15
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }

        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public Dictionary<LayoutRules, int> Rules { get; } = new Dictionary<LayoutRules, int>();

            public void AddRule(LayoutRules verb)
            {
                Rules[verb] = -1;
            }

            public void AddRule(LayoutRules verb, int subject)
            {
                Rules[verb] = subject;
            }
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context)
        {
        }

        public int ScrollY { get; private set; }

        public void ScrollTo(int x, int y)
        {
            ScrollY = y;
        }

        public bool FullScroll(FocusSearchDirection direction)
        {
            ScrollY = direction == FocusSearchDirection.Down ? int.MaxValue : 0;
            return true;
        }
    }

    public enum FocusSearchDirection
    {
        Up = 33,
        Down = 130
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ImageView(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        /// <summary>What the view shows: a drawable, a bitmap, a resource or a uri.</summary>
        public Drawable Drawable { get; private set; }

        public int ImageResource { get; private set; }

        public Android.Net.Uri ImageUri { get; private set; }

        public ScaleType ScaleType { get; set; }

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
            Drawable = new ResourceImage(resId);
        }

        public void SetImageURI(Android.Net.Uri uri)
        {
            ImageUri = uri;
            Drawable = uri == null ? null : new BitmapDrawable(BitmapFactory.DecodeFile(uri.Path));
        }

        public GravityFlags ForegroundGravity { get; private set; }

        public void SetForegroundGravity(GravityFlags gravity)
        {
            ForegroundGravity = gravity;
        }

        public void SetScaleType(ScaleType scaleType)
        {
            ScaleType = scaleType;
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

    public enum ScaleType
    {
        Matrix,
        FitXy,
        FitStart,
        FitCenter,
        FitEnd,
        Center,
        CenterCrop,
        CenterInside
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        public ProgressBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }

        public int Progress { get; set; }

        public int Max { get; set; } = 100;

        public bool Indeterminate { get; set; }

        public ColorStateList ProgressTintList { get; set; }

        public Drawable ProgressDrawable { get; set; }

        public Drawable IndeterminateDrawable { get; set; }
    }

    public enum ToastLength
    {
        Short = 0,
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

        public static Toast MakeText(Context context, Java.Lang.ICharSequence text, ToastLength duration)
        {
            return new Toast(context, text?.ToString(), duration);
        }

        public GravityFlags Gravity { get; private set; }

        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset)
        {
            Gravity = gravity;
        }

        public void Show()
        {
            lock (Shown)
            {
                Shown.Add(this);
            }
        }
    }

    public interface IAdapter : IJavaObject
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public interface IListAdapter : IAdapter
    {
        bool IsEnabled(int position);
    }

    /// <summary>A list adapter. Observers are told of changes by NotifyDataSetChanged.</summary>
    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        internal event EventHandler Changed;

        protected BaseAdapter()
        {
        }

        protected BaseAdapter(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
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

        public virtual bool HasStableIds => false;

        public virtual int ViewTypeCount => 1;

        public virtual int GetItemViewType(int position)
        {
            return 0;
        }

        public bool IsEmpty => Count == 0;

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

        public ArrayAdapter(Context context, int resource) : this(context, resource, new List<T>())
        {
        }

        public ArrayAdapter(Context context, int resource, IList<T> objects)
        {
            Context = context;
            this.resource = resource;
            items = new List<T>(objects);
        }

        public ArrayAdapter(Context context, int resource, T[] objects) : this(context, resource, (IList<T>)objects)
        {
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

        public void Add(T item)
        {
            items.Add(item);
            NotifyDataSetChanged();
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

        public int GetPosition(T item)
        {
            return items.IndexOf(item);
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView as TextView ?? new TextView(Context);
            view.Text = items[position]?.ToString();
            return view;
        }
    }

    public interface IFilterable : IJavaObject
    {
        Filter Filter { get; }
    }

    /// <summary>Filters an adapter's items: InvokeFilter runs PerformFiltering then PublishResults.</summary>
    public abstract class Filter : Java.Lang.Object
    {
        protected abstract FilterResults PerformFiltering(Java.Lang.ICharSequence constraint);

        protected abstract void PublishResults(Java.Lang.ICharSequence constraint, FilterResults results);

        public void InvokeFilter(string constraint)
        {
            var text = constraint == null ? null : new Java.Lang.String(constraint);
            PublishResults(text, PerformFiltering(text));
        }

        public void InvokeFilter(Java.Lang.ICharSequence constraint)
        {
            PublishResults(constraint, PerformFiltering(constraint));
        }

        public class FilterResults : Java.Lang.Object
        {
            public int Count { get; set; }

            public Java.Lang.Object Values { get; set; }
        }
    }

    public enum ScrollState
    {
        Idle = 0,
        TouchScroll = 1,
        Fling = 2
    }

    public abstract class AdapterView : ViewGroup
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

        public int FirstVisiblePosition { get; private set; }

        public int LastVisiblePosition => (adapter?.Count ?? 0) - 1;

        public int Count => adapter?.Count ?? 0;

        public void SetOnScrollListener(IOnScrollListener listener)
        {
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
                    rows.Add(adapter.GetView(i, null, this));
                }
                return rows;
            }
        }

        /// <summary>Scrolls so that position is the first row; the scroll listener hears of it.</summary>
        public void SetSelection(int position)
        {
            FirstVisiblePosition = Math.Max(0, Math.Min(position, Count - 1));
            scrollListener?.OnScrollStateChanged(this, ScrollState.TouchScroll);
            scrollListener?.OnScroll(this, FirstVisiblePosition, Count - FirstVisiblePosition, Count);
            scrollListener?.OnScrollStateChanged(this, ScrollState.Idle);
        }

        public void SmoothScrollToPosition(int position)
        {
            SetSelection(position);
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
        readonly List<View> headers = new List<View>();
        readonly List<View> footers = new List<View>();

        public ListView(Context context) : base(context)
        {
        }

        public ListView(Context context, IAttributeSet attrs) : base(context)
        {
        }

        public Drawable Divider { get; set; }

        public int DividerHeight { get; set; }

        public int HeaderViewsCount => headers.Count;

        public int FooterViewsCount => footers.Count;

        public void AddHeaderView(View view)
        {
            headers.Add(view);
        }

        public void AddFooterView(View view)
        {
            footers.Add(view);
        }

        public bool RemoveHeaderView(View view)
        {
            return headers.Remove(view);
        }

        public bool RemoveFooterView(View view)
        {
            return footers.Remove(view);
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
            preparedListener?.OnPrepared(new Android.Media.MediaPlayer());
        }

        public void SetVideoPath(string path)
        {
            SetVideoURI(Android.Net.Uri.Parse(path));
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

        public void Show()
        {
            IsShowing = true;
        }

        public void Show(int timeout)
        {
            IsShowing = true;
        }

        public void Hide()
        {
            IsShowing = false;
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
