/*
 * Joins a bound list of strings into one comma-separated display string for Xamarin.Forms
 * bindings. When a Label is passed as the parameter, it becomes a small gray bar if there is no
 * first item and returns to normal sizing otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CaptivatePrime
{
    public class ValueSeperationList : Xamarin.Forms.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // A value that is not an IList<string>, or an empty list, gives null here and takes
            // the placeholder branch.
            var str = (value as IList<string>)?.FirstOrDefault();

            if (string.IsNullOrEmpty(str))
            {
                if (parameter != null)
                {
                    (parameter as Xamarin.Forms.Label).BackgroundColor = Xamarin.Forms.Color.LightGray;
                    (parameter as Xamarin.Forms.Label).WidthRequest = 150;
                    (parameter as Xamarin.Forms.Label).HeightRequest = 10;
                }
            }
            else
            {
                // Drop the first element, which str already holds; ["a","b","c"] becomes "a, b,
                // c".
                var rest = (value as IList<string>).ToList();
                rest.RemoveAt(0);
                rest?
                .All(y => {
                    // The lambda returns true so All visits every remaining item.
                    str += ", " + y;
                    return true;
                });

                // A request of -1 restores the label's default sizing.
                if (parameter != null)
                {
                    (parameter as Xamarin.Forms.Label).BackgroundColor = Xamarin.Forms.Color.Transparent;
                    (parameter as Xamarin.Forms.Label).WidthRequest = -1;
                    (parameter as Xamarin.Forms.Label).HeightRequest = -1;
                }
            }
            return str;

        }

        /// <summary>
        /// Binding back to the source throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
