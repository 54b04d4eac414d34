/*
 * Stand-in for Xamarin.Forms.Platform.Android: Forms.Init, the Forms activities with
 * LoadApplication, the renderer bases (which keep their element and native control and call
 * OnElementChanged when an element is set; the web view's makes its Android web view and loads
 * the element's address), ExportRendererAttribute and the colour conversion. No renderer draws:
 * the device shows the Xamarin.Forms pages themselves.
 */
using System;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    /// <summary>Forms' start on the phone: keeps the activity as the context and the flags.</summary>
    public static class Forms
    {
        public static Context Context { get; private set; }

        public static bool IsInitialized { get; private set; }

        public static string[] Flags { get; private set; } = new string[0];

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            Internals.Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            IsInitialized = true;
        }

        public static void SetFlags(params string[] flags)
        {
            Flags = flags;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public interface IVisualElementRenderer : IJavaObject, IRegisterable
    {
        global::Android.Views.View View { get; }
        void SetElement(VisualElement element);
    }

    /// <summary>
    /// A renderer: SetElement keeps the element, follows its property changes and calls
    /// OnElementChanged with the old and the new one.
    /// </summary>
    public class VisualElementRenderer<TElement> : global::Android.Widget.FrameLayout, IVisualElementRenderer where TElement : VisualElement
    {
        public VisualElementRenderer() : base(global::Android.App.Application.Context)
        {
        }

        public VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        public global::Android.Views.View View => this;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null)
            {
                old.PropertyChanged -= OnElementPropertyChanged;
            }
            Element = (TElement)element;
            if (Element != null)
            {
                Element.PropertyChanged += OnElementPropertyChanged;
            }
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }

    public class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView>
        where TView : Xamarin.Forms.View
        where TNativeView : global::Android.Views.View
    {
        public ViewRenderer()
        {
        }

        public ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        protected void SetNativeControl(TNativeView control)
        {
            if (Control != null)
            {
                RemoveView(Control);
            }
            Control = control;
            if (control != null)
            {
                AddView(control);
            }
        }
    }

    public class PageRenderer : VisualElementRenderer<Page>
    {
        public PageRenderer()
        {
        }

        public PageRenderer(Context context) : base(context)
        {
        }
    }

    public class NavigationRenderer : VisualElementRenderer<NavigationPage>
    {
        public NavigationRenderer()
        {
        }

        public NavigationRenderer(Context context) : base(context)
        {
        }
    }

    public class LabelRenderer : ViewRenderer<Label, global::Android.Widget.TextView>
    {
        public LabelRenderer()
        {
        }

        public LabelRenderer(Context context) : base(context)
        {
        }

        /// <summary>The label's text view is made with the element, as Forms does.</summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            if (Control == null && e.NewElement != null)
            {
                SetNativeControl(new global::Android.Widget.TextView(Context));
            }
            if (Control != null && e.NewElement != null)
            {
                Control.Text = e.NewElement.Text;
            }
        }
    }

    public class ListViewRenderer : ViewRenderer<ListView, global::Android.Widget.ListView>
    {
        public ListViewRenderer()
        {
        }

        public ListViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            if (Control == null && e.NewElement != null)
            {
                SetNativeControl(new global::Android.Widget.ListView(Context));
            }
        }
    }

    /// <summary>
    /// A web view's renderer: given an element it makes the Android web view (unless the renderer
    /// made one) and loads the element's address, and loads it again when the address changes, as
    /// Forms does.
    /// </summary>
    public class WebViewRenderer : ViewRenderer<WebView, global::Android.Webkit.WebView>
    {
        public WebViewRenderer()
        {
        }

        public WebViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            if (Control == null && e.NewElement != null)
            {
                var view = new global::Android.Webkit.WebView(Context);
                view.SetWebViewClient(new global::Android.Webkit.WebViewClient());
                SetNativeControl(view);
            }
            Load();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == WebView.SourceProperty.PropertyName)
            {
                Load();
            }
        }

        void Load()
        {
            if (Control != null && Element?.Source is UrlWebViewSource source && !string.IsNullOrEmpty(source.Url))
            {
                Control.LoadUrl(source.Url);
            }
        }
    }

    public class ScrollViewRenderer : VisualElementRenderer<ScrollView>
    {
        public ScrollViewRenderer()
        {
        }

        public ScrollViewRenderer(Context context) : base(context)
        {
        }
    }

    public class ProgressBarRenderer : ViewRenderer<ProgressBar, global::Android.Widget.ProgressBar>
    {
        public ProgressBarRenderer()
        {
        }

        public ProgressBarRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<ProgressBar> e)
        {
            if (Control == null && e.NewElement != null)
            {
                SetNativeControl(new global::Android.Widget.ProgressBar(Context));
            }
        }
    }

    public class CellRenderer : Java.Lang.Object
    {
        protected virtual global::Android.Views.View GetCellCore(Cell item, global::Android.Views.View convertView, global::Android.Views.ViewGroup parent, Context context)
        {
            return convertView ?? new global::Android.Widget.LinearLayout(context);
        }
    }

    public class ViewCellRenderer : CellRenderer
    {
    }

    public static class Platform
    {
        /// <summary>Makes the renderer registered for the element's type (a default one when none is), with the element set.</summary>
        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            var renderer = Internals.Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element, context)
                ?? new VisualElementRenderer<VisualElement>(context);
            renderer.SetElement(element);
            return renderer;
        }
    }

    public static class ResourceManager
    {
        /// <summary>The drawable of the app's resources named by a file name (its extension left off), or null.</summary>
        public static global::Android.Graphics.Drawables.Drawable GetDrawable(Context context, string name)
        {
            int id = context.Resources.GetIdentifier(System.IO.Path.GetFileNameWithoutExtension(name), "drawable", context.PackageName);
            return id == 0 ? null : AndroidX.Core.Content.ContextCompat.GetDrawable(context, id);
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            return global::Android.Graphics.Color.Argb((int)(self.A * 255), (int)(self.R * 255), (int)(self.G * 255), (int)(self.B * 255));
        }
    }

    /// <summary>
    /// The activity that runs a Forms application: LoadApplication keeps it and starts it, as
    /// the phone shows its main page.
    /// </summary>
    public class FormsApplicationActivity : Activity
    {
        public Application Application { get; private set; }

        protected void LoadApplication(Application application)
        {
            Application = application ?? throw new ArgumentNullException(nameof(application));
            Xamarin.Forms.Application.Current = application;
            Loaded?.Invoke(application);
        }

        /// <summary>Told when an activity loads its application (set by the device).</summary>
        public static Action<Application> Loaded { get; set; }
    }
}

namespace Xamarin.Forms.Platform.Android.FastRenderers
{
    public class FrameRenderer : VisualElementRenderer<Frame>
    {
        public FrameRenderer()
        {
        }

        public FrameRenderer(Context context) : base(context)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    public class FrameRenderer : ViewRenderer<Frame, global::Android.Widget.FrameLayout>
    {
        public FrameRenderer(Context context) : base(context)
        {
        }
    }
}
