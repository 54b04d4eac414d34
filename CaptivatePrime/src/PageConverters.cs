/*
 * Converters the immersive home page creates itself: UriImageSourceConverter, which the page puts
 * into the application resources, and ResourceKeyConverter, which its code-built cards use.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace CaptivatePrime
{
    /// <summary>
    /// An image address (text or Uri) as an image source: a web address is fetched, any other text
    /// names a bundled image.
    /// </summary>
    public class UriImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var address = value?.ToString();
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }
            return Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http")
                ? (ImageSource)new UriImageSource { Uri = uri }
                : ImageSource.FromFile(address);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as UriImageSource)?.Uri;
        }
    }

    /// <summary>
    /// Converts through the application converter whose resource key is the binding's parameter.
    /// </summary>
    public class ResourceKeyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Find(parameter).Convert(value, targetType, null, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Find(parameter).ConvertBack(value, targetType, null, culture);
        }

        static IValueConverter Find(object key)
        {
            return (IValueConverter)Application.Current.Resources[(string)key];
        }
    }
}
