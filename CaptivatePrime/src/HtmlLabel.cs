/*
 * Declares a Label subtype for HTML display. Html returns the bound Text placed between
 * CaptivateApplication.LeftMirrorCSS and RightMirrorCSS. The type also declares its own font
 * family, size and attribute properties in place of Label's.
 */
using Xamarin.Forms;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using CaptivatePrime.Helpers.LanguageManager;

namespace CaptivatePrime 
{
    public class HtmlLabel : Label
    {
        /// <summary>
        /// Each of these three properties is registered on HtmlLabel and hides Label's property of
        /// the same name. A value set through an HtmlLabel reference is therefore stored apart from
        /// the one code sees when it holds the object as a plain Label.
        /// </summary>
        public static new readonly BindableProperty FontFamilyProperty =
            BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(HtmlLabel), defaultValue: null);

        [TypeConverter(typeof(FontSizeConverter))]
        public new static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create(nameof(FontSize), typeof(double), typeof(HtmlLabel), defaultValue: 14.0);

        public static new readonly BindableProperty FontAttributesProperty =
            BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(HtmlLabel),
                defaultValue: FontAttributes.None);

        public new string FontFamily
        {
            get { return (string)GetValue(FontFamilyProperty); }
            set { SetValue(FontFamilyProperty, value); }
        }

        [TypeConverter(typeof(FontSizeConverter))]
        public new double FontSize
        {
            get { return (double)GetValue(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }

        public new FontAttributes FontAttributes
        {
            get { return (FontAttributes)GetValue(FontAttributesProperty); }
            set { SetValue(FontAttributesProperty, value); }
        }

        public string Html
        {
            get
            {
                // Recomputed on every read; a null Text concatenates as empty, leaving only the
                // two wrapping strings.
                return  CaptivateApplication.LeftMirrorCSS + Text + CaptivateApplication.RightMirrorCSS;
            }
        }
    }
}
