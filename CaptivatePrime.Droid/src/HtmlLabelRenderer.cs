/*
 * Renders Label text as Android HTML when the shared Helper reports HTML elements in it.
 * Otherwise, the text set by the base renderer is left as it is. The same steps run on first
 * attach and on every Text change. The text is converted if needed, then shown over multiple lines
 * with an end ellipsis, capped at the HtmlLabel's MaxLines.
 */
using System;
using System.ComponentModel;

using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Graphics;
using Android.Views;
using Android.Widget;

using CaptivatePrime.Utils;

using ModernHttpClient;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using LinkMovementMethod = Android.Text.Method.LinkMovementMethod;

namespace CaptivatePrime.Droid
{
    class HtmlLabelRenderer : LabelRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            if (!string.IsNullOrWhiteSpace(this.Element.Text) && Helper.Instance.ContainsHTMLElements(this.Element.Text))
            {
                // The Spannable buffer keeps the styling spans produced by the HTML conversion.
                Control?.SetText(FromHtml(Element.Text ?? string.Empty), TextView.BufferType.Spannable);
            }
            if (Control != null)
            {
                // This cast expects an HtmlLabel, and any other Label type throws here.
                var element = (HtmlLabel)Element;

                Control?.SetSingleLine(false);
                Control.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
                Control?.SetMaxLines(element.MaxLines);
                


            }

        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Only a Text change re-runs these steps, so a change to MaxLines on its own is not
            // applied.
            if (e.PropertyName == Label.TextProperty.PropertyName)
            {
                if (!string.IsNullOrWhiteSpace(this.Element.Text) && Helper.Instance.ContainsHTMLElements(this.Element.Text))
                {
                    Control?.SetText(FromHtml(Element.Text ?? string.Empty), TextView.BufferType.Spannable);
                }
                if (Control != null)
                {
                    var element = (HtmlLabel)Element;

                    Control?.SetSingleLine(false);
                    Control.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
                    Control?.SetMaxLines(element.MaxLines);
                    
                }
            }
        }

        protected ISpanned FromHtml(string strHtml)
        {
            // The flags overload exists from API 24. Legacy mode keeps the block spacing of the
            // single-argument form, which is used below API 24.
            if (Convert.ToInt32(Build.VERSION.SdkInt) >= 24)
                return Html.FromHtml(strHtml, FromHtmlOptions.ModeLegacy);
            else
                return Html.FromHtml(strHtml);
        }
    }
}
