/*
 * Stand-in for Android.Text (with .Style, .Method, .Util) of Mono.Android: text with spans,
 * Html.FromHtml (markup to text, links as URLSpans), Linkify (web URLs found by a pattern) and
 * the movement methods, which are only markers here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Android.Views;
using Android.Widget;

namespace Android.Text
{
    [Flags]
    public enum SpanTypes
    {
        ExclusiveExclusive = 33
    }

    [Flags]
    public enum InputTypes
    {
        Null = 0,
        ClassText = 1
    }

    public enum FromHtmlOptions
    {
        ModeLegacy = 0
    }

    public interface ISpanned : Java.Lang.ICharSequence
    {
        Java.Lang.Object[] GetSpans(int start, int end, Java.Lang.Class type);
    }

    public interface ISpannable : ISpanned
    {
        void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags);
    }

    /// <summary>Text with marks (spans) over ranges of it.</summary>
    public class SpannableString : Java.Lang.Object, ISpannable
    {
        readonly string text;
        readonly List<(Java.Lang.Object what, int start, int end)> spans = new List<(Java.Lang.Object, int, int)>();

        public SpannableString(string text)
        {
            this.text = text ?? "";
        }

        public int Length()
        {
            return text.Length;
        }

        public override string ToString()
        {
            return text;
        }

        public IEnumerator<char> GetEnumerator()
        {
            return text.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return text.GetEnumerator();
        }

        /// <summary>
        /// The flags are ignored here, whereas Android uses them for how the span grows at its ends
        /// and for its priority.
        /// </summary>
        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
        {
            if (start < 0 || end > text.Length || start > end)
            {
                // Android throws IndexOutOfBoundsException here, while this stub throws the .NET
                // IndexOutOfRangeException.
                throw new IndexOutOfRangeException("setSpan (" + start + " ... " + end + ") ends beyond length " + text.Length);
            }
            RemoveSpan(what);
            spans.Add((what, start, end));
        }

        public void SetSpan(Java.Lang.Object what, int start, int end, int flags)
        {
            SetSpan(what, start, end, (SpanTypes)flags);
        }

        public void RemoveSpan(Java.Lang.Object what)
        {
            spans.RemoveAll(span => span.what == what);
        }

        /// <summary>The spans of the type that overlap start..end, in the order they were set.</summary>
        public Java.Lang.Object[] GetSpans(int start, int end, Java.Lang.Class type)
        {
            return spans
                .Where(span => type.Type.IsInstanceOfType(span.what) && span.start <= end && span.end >= start)
                .Select(span => span.what)
                .ToArray();
        }

        public int GetSpanStart(Java.Lang.Object tag)
        {
            return spans.Where(span => span.what == tag).Select(span => span.start).DefaultIfEmpty(-1).First();
        }

        public int GetSpanEnd(Java.Lang.Object tag)
        {
            return spans.Where(span => span.what == tag).Select(span => span.end).DefaultIfEmpty(-1).First();
        }
    }

    public class TextPaint : Android.Graphics.Paint
    {
        public bool UnderlineText { get; set; }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(Java.Lang.ICharSequence text, int start, int before, int after)
        {
            Text = text;
            Start = start;
            BeforeCount = before;
            AfterCount = after;
        }

        public IEnumerable<char> Text { get; }
        public int Start { get; }
        public int BeforeCount { get; }
        public int AfterCount { get; }
    }

    public class AfterTextChangedEventArgs : EventArgs
    {
        public AfterTextChangedEventArgs(object editable)
        {
            Editable = editable;
        }

        public object Editable { get; }
    }

    public static class TextUtils
    {
        public enum TruncateAt
        {
            End = 2
        }
    }

    /// <summary>Markup to text: tags dropped, breaks and paragraphs as new lines, links as URLSpans.</summary>
    public static class Html
    {
        static readonly Regex Tag = new Regex(@"<(/?)([a-zA-Z0-9]+)([^>]*)>", RegexOptions.Compiled);
        static readonly Regex Href = new Regex(@"href\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static ISpanned FromHtml(string source)
        {
            return FromHtml(source, FromHtmlOptions.ModeLegacy, null, null);
        }

        public static ISpanned FromHtml(string source, FromHtmlOptions flags)
        {
            return FromHtml(source, flags, null, null);
        }

        public static ISpanned FromHtml(string source, IImageGetter imageGetter, object tagHandler)
        {
            return FromHtml(source, FromHtmlOptions.ModeLegacy, imageGetter, tagHandler);
        }

        /// <summary>
        /// The flags and the tag handler are ignored here, whereas Android passes tags it does not
        /// know to the handler.
        /// </summary>
        public static ISpanned FromHtml(string source, FromHtmlOptions flags, IImageGetter imageGetter, object tagHandler)
        {
            var text = new StringBuilder();
            var links = new List<(string url, int start, int end)>();
            var open = new Stack<(string url, int start)>();
            int last = 0;
            source = Regex.Replace(source ?? "", @"\s+", " ");
            foreach (Match match in Tag.Matches(source))
            {
                text.Append(WebUtility.HtmlDecode(source.Substring(last, match.Index - last)));
                last = match.Index + match.Length;
                var closing = match.Groups[1].Value == "/";
                var name = match.Groups[2].Value.ToLowerInvariant();
                // Other tags, such as b, i or font, are dropped here with no span, where Android
                // adds style spans for them.
                switch (name)
                {
                    case "br":
                        text.Append('\n');
                        break;
                    case "p":
                    case "div":
                        if (text.Length > 0 && text[text.Length - 1] != '\n')
                        {
                            text.Append(closing ? "\n\n" : "\n");
                        }
                        break;
                    case "a":
                        if (!closing)
                        {
                            var href = Href.Match(match.Groups[3].Value);
                            open.Push((href.Success ? WebUtility.HtmlDecode(href.Groups[1].Value) : null, text.Length));
                        }
                        else if (open.Count > 0)
                        {
                            var link = open.Pop();
                            if (link.url != null)
                            {
                                links.Add((link.url, link.start, text.Length));
                            }
                        }
                        break;
                    case "img":
                        var src = Regex.Match(match.Groups[3].Value, @"src\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
                        if (src.Success)
                        {
                            // The drawable is fetched but dropped, whereas Android puts it over
                            // the object character as an ImageSpan.
                            imageGetter?.GetDrawable(src.Groups[1].Value);
                        }
                        text.Append('\uFFFC');
                        break;
                }
            }
            text.Append(WebUtility.HtmlDecode(source.Substring(last)));
            var result = new SpannableString(text.ToString());
            foreach (var link in links)
            {
                result.SetSpan(new Android.Text.Style.URLSpan(link.url), link.start, link.end, SpanTypes.ExclusiveExclusive);
            }
            return result;
        }

        public interface IImageGetter : Android.Runtime.IJavaObject
        {
            Android.Graphics.Drawables.Drawable GetDrawable(string source);
        }
    }
}

namespace Android.Text.Style
{
    public abstract class CharacterStyle : Java.Lang.Object
    {
        protected CharacterStyle()
        {
        }

        protected CharacterStyle(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }
    }

    /// <summary>A span that a tap on its text runs.</summary>
    public abstract class ClickableSpan : CharacterStyle
    {
        protected ClickableSpan()
        {
        }

        protected ClickableSpan(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public abstract void OnClick(View widget);

        public virtual void UpdateDrawState(TextPaint ds)
        {
            // Only the underline is set here, whereas Android also sets the paint's color to its
            // link color.
            ds.UnderlineText = true;
        }
    }

    /// <summary>A link: a tap opens its URL with a view intent.</summary>
    public class URLSpan : ClickableSpan
    {
        public URLSpan(string url)
        {
            URL = url;
        }

        public URLSpan(Android.OS.Parcel src)
        {
            URL = src.ReadString();
        }

        protected URLSpan(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public string URL { get; }

        public override void OnClick(View widget)
        {
            var intent = new Android.Content.Intent(Android.Content.Intent.ActionView, Android.Net.Uri.Parse(URL));
            (widget?.Context ?? Android.App.Application.Context).StartActivity(intent);
        }
    }

    public class ForegroundColorSpan : CharacterStyle
    {
        public ForegroundColorSpan(Android.Graphics.Color color)
        {
            ForegroundColor = color;
        }

        public Android.Graphics.Color ForegroundColor { get; }
    }
}

namespace Android.Text.Method
{
    public interface IMovementMethod : Android.Runtime.IJavaObject
    {
    }

    /// <summary>Makes links in a text view tappable: OnTouchEvent runs the link under the touch.</summary>
    public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
    {
        public static LinkMovementMethod Instance { get; } = new LinkMovementMethod();

        /// <summary>A tap (up) runs the first clickable span of the text; no layout exists to place it more finely.</summary>
        public virtual bool OnTouchEvent(TextView widget, ISpannable buffer, MotionEvent e)
        {
            // A down touch gives false here, whereas Android takes a down touch on a link and
            // selects the link's text.
            if (e.Action != MotionEventActions.Up)
            {
                return false;
            }
            var links = buffer.GetSpans(0, buffer.Length(), Java.Lang.Class.FromType(typeof(Android.Text.Style.ClickableSpan)));
            if (links.Length == 0)
            {
                return false;
            }
            ((Android.Text.Style.ClickableSpan)links[0]).OnClick(widget);
            return true;
        }
    }
}

namespace Android.Text.Util
{
    [Flags]
    public enum MatchOptions
    {
        WebUrls = 1
    }

    /// <summary>Finds web URLs in text and marks each with a URLSpan, as Android's Linkify does.</summary>
    public static class Linkify
    {
        /// <summary>
        /// Bare host names are matched only for the domains listed here, whereas Android's web URL
        /// pattern accepts any top-level domain.
        /// </summary>
        static readonly Regex WebUrl = new Regex(
            @"\b((?:https?|rtsp)://[^\s<>""']+|www\.[^\s<>""']+|(?:[a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9])?\.)+(?:com|org|net|edu|gov|io|co|in|info|biz|me|ly|tv|us|uk|de|fr|jp|example)(?:/[^\s<>""']*)?)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool AddLinks(ISpannable text, MatchOptions mask)
        {
            if ((mask & MatchOptions.WebUrls) == 0)
            {
                return false;
            }
            var found = false;
            // URL spans already on the text are kept here, whereas Android's Linkify first removes
            // the URLSpans the text has.
            foreach (Match match in WebUrl.Matches(text.ToString()))
            {
                var value = match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')');
                var url = Regex.IsMatch(value, @"^(https?|rtsp)://", RegexOptions.IgnoreCase) ? value : "http://" + value;
                text.SetSpan(new Android.Text.Style.URLSpan(url), match.Index, match.Index + value.Length, SpanTypes.ExclusiveExclusive);
                found = true;
            }
            return found;
        }
    }
}
