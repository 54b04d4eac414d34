/*
 * Renders HyperlinkLabel text with tappable links. StripHTMLAndCheckVisible from the platform
 * services picks the mode. On false, the raw text is shown and Linkify's web URLs become
 * CustomURLSpan links. On true, the text is converted from HTML, and ImageGetter loads image
 * sources from their URLs. All renderers share one CustomLinkMovementMethod, which opens a URL
 * from the label's text on a touch Move event. It takes the first href for HTML text, or the first
 * Linkify URL for plain text. The static htmlContent holds the most recently set label text, as a
 * fallback for that method.
 */
using System;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Text.Method;
using Android.Text;
using Android.Text.Util;
using Android.Widget;
using System.Text.RegularExpressions;
using Android.Text.Style;

namespace CaptivatePrime.Droid
{
    public class HyperlinkLabelRenderer : LabelRenderer
    {
        /// <summary>
        /// Shared by all renderers. Each element change or property change overwrites it with that
        /// label's text.
        /// </summary>
        public static string htmlContent = "";
        /// <summary>
        /// Resolved once per renderer, when the renderer is constructed.
        /// </summary>
        IPlatformServices platfromServices = DependencyService.Get<IPlatformServices>();
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                // This cast expects a HyperlinkLabel, and a null element stops here before any
                // view setup.
                var element = (HyperlinkLabel)Element;
                if (element == null)
                {
                    return;
                }
                TextView view = Control;
                view.SetTextColor(element.TextColor.ToAndroid());
                htmlContent = Element.Text ?? string.Empty;

                // The same flag picks the branch here and in
                // CustomLinkMovementMethod.OnTouchEvent, so both treat the text the same way,
                // either as plain or as HTML.
                if (!platfromServices.StripHTMLAndCheckVisible(Element.Text ?? string.Empty))
                {
                    view.SetText(Element.Text ?? string.Empty, TextView.BufferType.Spannable);
                    AddClickableLinks(view);
                }
                else
                {
                    view.SetText(FromHtml(Element.Text ?? string.Empty), TextView.BufferType.Spannable);
                }

                // getInstance returns the one shared movement method and also stores this
                // renderer's application context.
                view.MovementMethod = CustomLinkMovementMethod.getInstance(Context);

                // FontSize from Forms is applied in dip units.
                view.SetTextSize(ComplexUnitType.Dip, (float)element.FontSize);
                SetNativeControl(view);
            }
        }

        

        /// <summary>
        /// Replaces each URLSpan that Linkify adds to the view's current text with a CustomURLSpan
        /// over the same range. It then sets the rewritten text back with a fixed blue link color.
        /// Empty text returns without any change. For example, text holding two web URLs gets two
        /// URLSpans, and each one is swapped in place.
        /// </summary>
        private void AddClickableLinks(TextView view)
        {
            
            var text = view.Text;
            if (String.IsNullOrEmpty(text))
            {
                return;
            }

            var formattedtext = new SpannableString(text);
            Linkify.AddLinks(formattedtext, MatchOptions.WebUrls);

            var modifySpannableString = formattedtext.GetSpans(0, formattedtext.Length(), Java.Lang.Class.FromType(typeof(URLSpan)));
            for (var i = 0; i < modifySpannableString.Length; i++)
            {
                var spanStart = formattedtext.GetSpanStart(modifySpannableString[i]);
                var spanEnd = formattedtext.GetSpanEnd(modifySpannableString[i]);
                // Start and end are read before this removal because a span no longer attached has
                // no position. Removing it leaves only the CustomURLSpan on that range.
                formattedtext.RemoveSpan(modifySpannableString[i]);
                formattedtext.SetSpan(new CustomURLSpan(((URLSpan)modifySpannableString[i]).URL), spanStart, spanEnd, SpanTypes.ExclusiveExclusive);
            }

            view.SetText(formattedtext, TextView.BufferType.Spannable);
            view.SetLinkTextColor(Android.Graphics.Color.Rgb(66, 131, 208));
        }

        /// <summary>
        /// Repeats the OnElementChanged setup on every property change, not only Text, so color,
        /// size and content are all refreshed each time.
        /// </summary>
        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (Control != null)
            {
                var element = (HyperlinkLabel)Element;
                if (element == null)
                {
                    if (Element.Text == null || Element.Text.Equals(""))
                    {
                        return;
                    }
                }
                TextView view = Control;
                view.SetTextColor(element.TextColor.ToAndroid());
                htmlContent = Element.Text ?? string.Empty;

                if (!platfromServices.StripHTMLAndCheckVisible(Element.Text ?? string.Empty))
                {
                    view.SetText(Element.Text ?? string.Empty, TextView.BufferType.Spannable);
                    AddClickableLinks(view);
                }
                else
                {
                    view.SetText(FromHtml(Element.Text ?? string.Empty), TextView.BufferType.Spannable);
                }

                view.MovementMethod = CustomLinkMovementMethod.getInstance(Context);

                view.SetTextSize(ComplexUnitType.Dip, (float)element.FontSize);
                SetNativeControl(view);
            }
        }

        /// <summary>
        /// Converts like HtmlLabelRenderer.FromHtml, but passes an ImageGetter so that img tags
        /// load their pictures. No tag handler is supplied.
        /// </summary>
        protected Android.Text.ISpanned FromHtml(string strHtml)
        {
            if (Convert.ToInt32(Build.VERSION.SdkInt) >= 24)
                return Html.FromHtml(strHtml, FromHtmlOptions.ModeLegacy, new ImageGetter(), null);
            else
                return Html.FromHtml(strHtml, new ImageGetter(), null);
        }
    }

    /// <summary>
    /// Supplies drawables for HTML img tags by opening each source URL and decoding the stream into
    /// a bitmap. The HTML conversion calls it synchronously, so the download runs on the converting
    /// thread. Any failure, such as a malformed URL or a read error, is logged and returns null.
    /// </summary>
    public class ImageGetter : Java.Lang.Object, Html.IImageGetter
    {


        public Android.Graphics.Drawables.Drawable GetDrawable(string source)
        {
            Android.Graphics.Drawables.Drawable drawable;
            BitmapFactory.Options options;
            try
            {
                options = new BitmapFactory.Options();
                options.InJustDecodeBounds = false;
                // Argb4444 uses two bytes per pixel instead of four, which halves the memory of
                // each decoded image.
                options.InPreferredConfig = Bitmap.Config.Argb4444;
                options.InPurgeable = true;
                options.InInputShareable = true;
                using (var stream = new Java.Net.URL(source).OpenStream())
                {
                    drawable = new Android.Graphics.Drawables.BitmapDrawable(BitmapFactory.DecodeStream(stream, null, options));
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine($"Unable to render image: {source} - {e}");
                return null;
            }

            // Bounds come from the decoded size in OutWidth and OutHeight, so the image is drawn
            // at its pixel dimensions.
            drawable.SetBounds(0, 0, options.OutWidth, options.OutHeight);
            return drawable;

        }

        /// <summary>
        /// Hides the inherited member with new and simply returns the base handle.
        /// </summary>
        public new IntPtr Handle
        {
            get { return base.Handle; }
        }

        /// <summary>
        /// Hides the inherited Dispose with new and calls through to the base.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
        }
    }

    /// <summary>
    /// Replaces LinkMovementMethod's touch handling and does not call the base handler. A Move
    /// event may open a URL found in the label's text, and every Move event is consumed. All other
    /// actions return false.
    /// </summary>
    public class CustomLinkMovementMethod : LinkMovementMethod
    {
        /// <summary>
        /// Holds the application context from the latest getInstance call, shared by every user of
        /// the instance.
        /// </summary>
        private static Context movementContext;
        IPlatformServices platfromServices = DependencyService.Get<IPlatformServices>();
        /// <summary>
        /// Created once when the class loads, and returned by every getInstance call.
        /// </summary>
        private static CustomLinkMovementMethod linkMovementMethod = new CustomLinkMovementMethod();
        /// <summary>
        /// Returns the one shared instance and keeps the application context of the last context passed in.
        /// </summary>
        public static IMovementMethod getInstance(Context c)
        {
            movementContext = c?.ApplicationContext;
            return linkMovementMethod;
        }
        public override bool OnTouchEvent(TextView widget, ISpannable buffer, MotionEvent e)
        {
            var action = e.Action;
            // Reads the text of the label that owns the touched widget; the shared text of the
            // last label set is used only when no owning renderer is found.
            var renderer = widget.Parent as HyperlinkLabelRenderer;
            string htmlContent = renderer != null ? (renderer.Element?.Text ?? string.Empty) : HyperlinkLabelRenderer.htmlContent;
            // For HTML text, a Move opens the first href value when one exists, and the event is
            // consumed either way.
            if ((action == MotionEventActions.Move) && platfromServices.StripHTMLAndCheckVisible(htmlContent))
            {
                String url = FindFirstHref(htmlContent);
                if (!url.Equals(""))
                {
                    platfromServices.OpenUrl(url);
                }
                return true;
            }
            else if ((action == MotionEventActions.Move) && !platfromServices.StripHTMLAndCheckVisible(htmlContent))
            {
                // Any text containing https also contains http, so the https test never decides on
                // its own.
                if (htmlContent.Contains("http") || htmlContent.Contains("https") || htmlContent.Contains("www"))
                {
                    SpannableString s = new SpannableString(htmlContent);
                    Android.Text.Util.Linkify.AddLinks(s, MatchOptions.WebUrls);

                    var modifySpannableString = s.GetSpans(0, s.Length(), Java.Lang.Class.FromType(typeof(URLSpan)));

                    // The loop runs at most once and always reads element 0, so only the first URL
                    // Linkify finds is opened.
                    for (var i = 0; i < modifySpannableString.Length; i++)
                    {
                        String url = ((URLSpan)modifySpannableString[0]).URL;
                        platfromServices.OpenUrl(url);
                        break;
                    }

                    return true;
                }

            }
            // A Move on plain text with no URL marker is still consumed here. Every other action
            // returns false and stays with the widget.
            if (action == MotionEventActions.Move)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first href attribute value, or an empty string when nothing matches. The
        /// case-insensitive pattern takes non-space characters between href=" and a closing quote.
        /// For example, &lt;a HREF="a/b"&gt; yields a/b.
        /// </summary>
        private String FindFirstHref(String input)
        {
            var hrefinFull = new Regex(@"(?<=href=\"")[\S]+(?=\"")", RegexOptions.IgnoreCase);
            Match m;
            bool found = false;
            String strURLvalue = "";

            for (m = hrefinFull.Match(input); m.Success; m = m.NextMatch())
            {
                // Once the first value is found, this stops the loop on the next match.
                if (found)
                    break;
                // The first group is the whole match, which the lookarounds keep free of href= and
                // the quotes.
                foreach (var g in m.Groups)
                {
                    strURLvalue = g.ToString();
                    found = true;
                    break;
                }
            }
            return strURLvalue;
        }
    }
}
