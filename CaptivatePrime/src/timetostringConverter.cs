/*
 * Binding converter that shows a DateTime as local clock time, for example 3:05 PM; it works one
 * way only, since ConvertBack throws.
 */
using System;
using System.Dynamic;
using System.Globalization;
using Xamarin.Forms;

namespace CaptivatePrime
{
  public class timetostringConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // A null or non-DateTime value makes this cast throw.
      var datetime = (DateTime)value;
      return datetime.ToLocalTime().ToString("h:mm tt");
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }

  }
}
