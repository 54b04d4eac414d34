/* Stand-in for FFImageLoading.Forms.ImageSourceConverter: turns a string into an ImageSource, a URI
   for http(s) addresses and a file for anything else. */
using System;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    public class ImageSourceConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            string text = value.Trim();
            if (Uri.TryCreate(text, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return ImageSource.FromUri(uri);
            }
            return ImageSource.FromFile(text);
        }
    }
}
