/*
 * Stand-in for Android.Views of Mono.Android: views and view groups that keep what is set on
 * them (no drawing), the window, menu items, measure specs, and the layout inflater, which builds
 * views from a layout file's XML through the hooks LayoutInflater.LayoutLoader and
 * LayoutInflater.IdResolver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Runtime;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    [Flags]
    public enum GravityFlags
    {
        CenterVertical = 16,
        Center = 17,
        End = 8388613
    }

    public enum TextAlignment
    {
        Center = 4
    }

    public interface IViewParent : IJavaObject
    {
    }

    public class ContextThemeWrapper : ContextWrapper
    {
        public ContextThemeWrapper()
        {
        }
    }

    /// <summary>A view: keeps its id, visibility, size, tag, listeners and layout parameters.</summary>
    public class View : Java.Lang.Object, IViewParent
    {
        public const int NoId = -1;
        IOnClickListener clickListener;

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; protected set; }

        public int Id { get; set; } = NoId;

        public virtual ViewStates Visibility { get; set; }

        public virtual bool Enabled { get; set; } = true;

        public bool Clickable { get; set; }

        public float Elevation { get; set; }

        public float TranslationZ { get; set; }

        public void SetZ(float z)
        {
            TranslationZ = z - Elevation;
        }

        public bool VerticalScrollBarEnabled { get; set; } = true;

        public bool SaveEnabled { get; set; } = true;

        public Resources Resources => Context.Resources;

        /// <summary>Puts the view last among its parent's children, so it is drawn on top.</summary>
        public void BringToFront()
        {
            if (Parent is ViewGroup parent)
            {
                parent.RemoveView(this);
                parent.AddView(this);
            }
        }

        /// <summary>The part of the screen the window shows: the whole screen of the phone played.</summary>
        public void GetWindowVisibleDisplayFrame(Android.Graphics.Rect outRect)
        {
            var metrics = Context.Resources.DisplayMetrics;
            outRect.Left = 0;
            outRect.Top = 0;
            outRect.Right = metrics.WidthPixels;
            outRect.Bottom = metrics.HeightPixels;
        }

        public Java.Lang.Object Tag { get; set; }

        public string ContentDescription { get; set; }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public IViewParent Parent { get; internal set; }

        public Drawable Background { get; set; }

        public ColorStateList BackgroundTintList { get; set; }

        public StatusBarVisibility SystemUiVisibility { get; set; }

        public TextAlignment TextAlignment { get; set; }

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }

        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }

        public int Width => Right - Left;

        public int Height => Bottom - Top;

        public int MeasuredWidth { get; private set; }

        public int MeasuredHeight { get; private set; }

        public bool HasFocus { get; private set; }

        public ViewTreeObserver ViewTreeObserver { get; } = new ViewTreeObserver();

        public View RootView
        {
            get
            {
                View view = this;
                while (view.Parent is View parent)
                {
                    view = parent;
                }
                return view;
            }
        }

        public event EventHandler Click;

        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public bool HasOnClickListeners => Click != null || clickListener != null;

        public void SetOnClickListener(IOnClickListener listener)
        {
            // This only stores the listener. On Android, setting a click listener also makes the
            // view clickable, so Clickable stays as it was here.
            clickListener = listener;
        }

        public void SetOnFocusChangeListener(IOnFocusChangeListener listener)
        {
            // Each call here adds one more handler, so earlier listeners keep running. A null
            // listener fails only when focus changes. Android replaces the listener, and null
            // clears it.
            FocusChange += (sender, e) => listener.OnFocusChange(this, e.HasFocus);
        }

        /// <summary>What a tap on the view does: its listener and Click handlers run.</summary>
        public virtual bool PerformClick()
        {
            if (!HasOnClickListeners)
            {
                return false;
            }
            clickListener?.OnClick(this);
            Click?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool RequestFocus()
        {
            // This always returns true and never takes focus away from another view. Android
            // returns whether the view actually took focus, and it clears focus from the view that
            // held it before.
            SetFocus(true);
            return true;
        }

        void SetFocus(bool focus)
        {
            if (HasFocus == focus)
            {
                return;
            }
            HasFocus = focus;
            FocusChange?.Invoke(this, new FocusChangeEventArgs(true, focus));
        }

        public T FindViewById<T>(int id) where T : View
        {
            return FindViewById(id) as T;
        }

        public virtual View FindViewById(int id)
        {
            // Here, and in ViewGroup's search, asking for NoId matches the first view that has no
            // id. Android returns null when asked for NO_ID.
            return Id == id ? this : null;
        }

        internal virtual View Find(Func<View, bool> match)
        {
            return match(this) ? this : null;
        }

        public void SetBackgroundColor(Android.Graphics.Color color)
        {
            Background = new ColorDrawable(color);
        }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        public void Measure(int widthMeasureSpec, int heightMeasureSpec)
        {
            OnMeasure(widthMeasureSpec, heightMeasureSpec);
        }

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));
        }

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
            MeasuredWidth = measuredWidth;
            MeasuredHeight = measuredHeight;
        }

        public void Layout(int l, int t, int r, int b)
        {
            var changed = l != Left || t != Top || r != Right || b != Bottom;
            Left = l;
            Top = t;
            Right = r;
            Bottom = b;
            // OnSizeChanged is never called here. Android calls it from layout whenever the width
            // or height changes.
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        /// <summary>Nothing is laid out on its own here: the request is kept until the next Layout.</summary>
        public void RequestLayout()
        {
            // Layout never clears this flag here, so it stays true once set. On Android, a layout
            // pass clears it.
            IsLayoutRequested = true;
        }

        public bool IsLayoutRequested { get; private set; }

        public bool Post(Action action)
        {
            Android.App.MainThread.Run(action);
            return true;
        }

        protected virtual void OnDetachedFromWindow()
        {
        }

        protected virtual void OnVisibilityChanged(View changedView, ViewStates visibility)
        {
        }

        protected virtual void OnWindowVisibilityChanged(ViewStates visibility)
        {
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
        }

        protected virtual void DispatchDraw(Android.Graphics.Canvas canvas)
        {
        }

        public interface IOnClickListener : IJavaObject
        {
            void OnClick(View v);
        }

        public interface IOnFocusChangeListener : IJavaObject
        {
            void OnFocusChange(View v, bool hasFocus);
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool handled, bool hasFocus)
            {
                Handled = handled;
                HasFocus = hasFocus;
            }

            public bool Handled { get; set; }

            public bool HasFocus { get; }
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index)
        {
            return index >= 0 && index < children.Count ? children[index] : null;
        }

        public virtual void AddView(View child)
        {
            AddView(child, -1);
        }

        public virtual void AddView(View child, int index)
        {
            // A child that already has a parent is moved here without complaint. Android throws
            // IllegalStateException until the child has been removed from its old parent.
            if (child.Parent is ViewGroup old)
            {
                old.RemoveView(child);
            }
            child.Parent = this;
            // An index past the end appends the child here, as a negative index does. Android
            // throws IndexOutOfBoundsException for an index greater than the child count.
            if (index < 0 || index > children.Count)
            {
                children.Add(child);
            }
            else
            {
                children.Insert(index, child);
            }
        }

        public virtual void RemoveView(View child)
        {
            if (children.Remove(child))
            {
                child.Parent = null;
            }
        }

        public virtual void RemoveAllViews()
        {
            foreach (var child in children.ToList())
            {
                RemoveView(child);
            }
        }

        public override View FindViewById(int id)
        {
            return Find(view => view.Id == id);
        }

        internal override View Find(Func<View, bool> match)
        {
            if (match(this))
            {
                return this;
            }
            foreach (var child in children)
            {
                var found = child.Find(match);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }

            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            public int RightMargin { get; set; }
        }
    }

    public enum MeasureSpecMode
    {
        Exactly = 1073741824
    }

    /// <summary>A size and a mode packed in one int, as Android packs them.</summary>
    public static class MeasureSpec
    {
        const int ModeMask = unchecked((int)0xC0000000);

        public static int MakeMeasureSpec(int size, MeasureSpecMode mode)
        {
            return (size & ~ModeMask) | ((int)mode & ModeMask);
        }

        public static int GetSize(int measureSpec)
        {
            return measureSpec & ~ModeMask;
        }
    }

    public class ViewTreeObserver : Java.Lang.Object
    {
        /// <summary>Each view keeps one observer for its life, so none is ever replaced.</summary>
        public bool IsAlive { get; } = true;

        public event EventHandler GlobalLayout;

        /// <summary>Tells the listeners that a layout pass ended.</summary>
        public void DispatchOnGlobalLayout()
        {
            GlobalLayout?.Invoke(this, EventArgs.Empty);
        }
    }

    [Flags]
    public enum StatusBarVisibility
    {
    }

    [Flags]
    public enum SystemUiFlags
    {
        Visible = 0,
        HideNavigation = 2,
        ImmersiveSticky = 4096
    }

    [Flags]
    public enum WindowManagerFlags
    {
        Fullscreen = 1024,
        ForceNotFullscreen = 2048,
        DrawsSystemBarBackgrounds = unchecked((int)0x80000000)
    }

    public enum WindowFeatures
    {
        NoTitle = 1
    }

    public class WindowManagerLayoutParams : ViewGroup.LayoutParams
    {
        public WindowManagerLayoutParams() : base(MatchParent, MatchParent)
        {
        }

        public WindowManagerFlags Flags { get; set; }
    }

    /// <summary>An activity's window: its flags, status bar colour and the root of its views.</summary>
    public class Window : Java.Lang.Object
    {
        public Window(Context context)
        {
            Context = context;
            DecorView = new Android.Widget.FrameLayout(context);
        }

        public Context Context { get; }

        public Android.Widget.FrameLayout DecorView { get; }

        public WindowManagerLayoutParams Attributes { get; set; } = new WindowManagerLayoutParams();

        public Android.Graphics.Color StatusBarColor { get; private set; }

        public void AddFlags(WindowManagerFlags flags)
        {
            Attributes.Flags |= flags;
        }

        public void ClearFlags(WindowManagerFlags flags)
        {
            Attributes.Flags &= ~flags;
        }

        public void SetStatusBarColor(Android.Graphics.Color color)
        {
            StatusBarColor = color;
        }
    }

    public enum MotionEventActions
    {
        Up = 1,
        Move = 2
    }

    public class MotionEvent : Java.Lang.Object
    {
        /// <summary>
        /// Nothing sets this here, so it is always 0.
        /// </summary>
        public MotionEventActions Action { get; }
    }

    /// <summary>The gesture detector, which the head only names.</summary>
    public class GestureDetector : Java.Lang.Object
    {
    }

    public interface IMenuItem : IJavaObject
    {
    }

    public interface IMenuItemOnMenuItemClickListener : IJavaObject
    {
        bool OnMenuItemClick(IMenuItem item);
    }

    /// <summary>
    /// Builds views from a layout file. LayoutLoader gives the XML of a layout id (the app's
    /// build sets it from Resources/layout); IdResolver turns an android:id name into its
    /// Resource.Id value. Elements are made by their name through ViewFactories.
    /// </summary>
    public class LayoutInflater : Java.Lang.Object
    {
        const string AndroidNs = "http://schemas.android.com/apk/res/android";

        public LayoutInflater(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        /// <summary>The XML of a layout, by its Resource.Layout id.</summary>
        public static Func<int, XElement> LayoutLoader { get; set; }

        /// <summary>The Resource.Id value of an id name (the part after "@+id/" or "@id/").</summary>
        public static Func<string, int> IdResolver { get; set; }

        /// <summary>View makers by element name (the last part of a dotted name).</summary>
        public static Dictionary<string, Func<Context, View>> ViewFactories { get; } = new Dictionary<string, Func<Context, View>>
        {
            ["View"] = context => new View(context),
            ["TextView"] = context => new Android.Widget.TextView(context),
            ["EditText"] = context => new Android.Widget.EditText(context),
            ["Button"] = context => new Android.Widget.Button(context),
            ["ImageView"] = context => new Android.Widget.ImageView(context),
            ["LinearLayout"] = context => new Android.Widget.LinearLayout(context),
            ["RelativeLayout"] = context => new Android.Widget.RelativeLayout(context),
            ["ListView"] = context => new Android.Widget.ListView(context),
            ["ProgressBar"] = context => new Android.Widget.ProgressBar(context),
            ["RadioButton"] = context => new Android.Widget.RadioButton(context),
            ["RadioGroup"] = context => new Android.Widget.RadioGroup(context),
            ["SearchView"] = context => new Android.Widget.SearchView(context),
            ["VideoView"] = context => new Android.Widget.VideoView(context),
            ["WebView"] = context => new Android.Webkit.WebView(context),
            ["Toolbar"] = context => new AndroidX.AppCompat.Widget.Toolbar(context),
            ["AppCompatEditText"] = context => new AndroidX.AppCompat.Widget.AppCompatEditText(context),
            ["SwipeRefreshLayout"] = context => new AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout(context),
        };

        public static LayoutInflater From(Context context)
        {
            return new LayoutInflater(context);
        }

        public View Inflate(int resource, ViewGroup root)
        {
            return Inflate(resource, root, root != null);
        }

        /// <summary>Builds the layout; attached to root, the root is returned, as on Android.</summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            if (LayoutLoader == null)
            {
                throw new InvalidOperationException("LayoutInflater.LayoutLoader is not set: no layout " + resource + " can be read.");
            }
            var xml = LayoutLoader(resource) ?? throw new Resources.NotFoundException("Resource ID #0x" + resource.ToString("x"));
            var view = Build(xml);
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        View Build(XElement element)
        {
            var name = element.Name.LocalName;
            var shortName = name.Substring(name.LastIndexOf('.') + 1);
            View view;
            if (ViewFactories.TryGetValue(shortName, out var factory))
            {
                view = factory(Context);
            }
            else
            {
                // An unknown element name gives a FrameLayout if the element has children and a
                // plain View if it has none. Android fails to inflate such a name.
                view = element.HasElements ? new Android.Widget.FrameLayout(Context) : new View(Context);
            }
            view.LayoutParameters = new ViewGroup.LayoutParams(Size(element, "layout_width"), Size(element, "layout_height"));
            var id = (string)element.Attribute(XName.Get("id", AndroidNs));
            if (id != null && IdResolver != null)
            {
                view.Id = IdResolver(id.Substring(id.IndexOf('/') + 1));
            }
            switch ((string)element.Attribute(XName.Get("visibility", AndroidNs)))
            {
                case "gone":
                    view.Visibility = ViewStates.Gone;
                    break;
                case "invisible":
                    view.Visibility = ViewStates.Invisible;
                    break;
            }
            var text = (string)element.Attribute(XName.Get("text", AndroidNs));
            // A text or hint that starts with "@" is a resource reference. It is skipped here and
            // left unset, while Android resolves it to its string.
            if (text != null && view is Android.Widget.TextView textView && !text.StartsWith("@"))
            {
                textView.Text = text;
            }
            var hint = (string)element.Attribute(XName.Get("hint", AndroidNs));
            if (hint != null && view is Android.Widget.TextView hinted && !hint.StartsWith("@"))
            {
                hinted.Hint = hint;
            }
            if (view is ViewGroup group)
            {
                foreach (var child in element.Elements())
                {
                    group.AddView(Build(child));
                }
            }
            return view;
        }

        /// <summary>A layout size as the layout gives it: match_parent, wrap_content or a number (dp, px).</summary>
        static int Size(XElement element, string name)
        {
            // A missing size attribute counts as wrap_content here. Android rejects a layout
            // element that lacks layout_width or layout_height.
            var value = (string)element.Attribute(XName.Get(name, AndroidNs)) ?? "wrap_content";
            if (value == "match_parent" || value == "fill_parent")
            {
                return ViewGroup.LayoutParams.MatchParent;
            }
            var digits = new string(value.TakeWhile(char.IsDigit).ToArray());
            // Only the leading digits are read, and the unit is ignored. For example, "16dp" gives
            // 16 and "1.5dp" gives 1. Android converts dp to pixels by the screen density, and it
            // resolves "@dimen" references, which give WrapContent here.
            return digits.Length > 0 ? int.Parse(digits) : ViewGroup.LayoutParams.WrapContent;
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ShowFlags
    {
        Forced = 2
    }

    public enum HideSoftInputFlags
    {
        None = 0
    }

    /// <summary>The soft keyboard: whether it is showing.</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        public bool IsActive { get; private set; }

        public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags)
        {
            IsActive = !IsActive;
        }
    }
}
