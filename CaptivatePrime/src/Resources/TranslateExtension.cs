/*
 * Supplies translated text to XAML: the markup extension looks up its Text key in the app's string
 * resources for the device culture, then passes the result through the terminology helper.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using CaptivatePrime.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime.Resources
{
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        readonly CultureInfo ci;
        const string ResourceId = "CaptivatePrime.Resources.Strings";

        public TranslateExtension()
        {
            // Only on iOS and Android is the culture taken from the platform ILocalize service.
            // Elsewhere ci stays null, and ResourceManager then uses the current UI culture.
            if (Device.OS == TargetPlatform.iOS || Device.OS == TargetPlatform.Android)
            {
                ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
            }
        }

        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
            {
                return "";
            }

            // A new ResourceManager over the Strings resources in this assembly is built on each
            // call.
            var translation = new ResourceManager(ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly).GetString(Text, ci);
            if (translation == null)
            {
                translation = Text; // returns the key, which GETS DISPLAYED TO THE USER
            }
            // The translation, or the key itself when none is found, goes through GetTerminology
            // before it reaches the view.
            return Helper.Instance.GetTerminology(translation);
        }
    }
}
