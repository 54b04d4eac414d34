/*
 * The converters of the home screen's course tiles (HomeScreen.xaml): a tile's status text and its
 * colour, its description line from the enrolment state, and the colours of a locked tile's ring
 * and cover.
 */
using System;
using System.Globalization;
using CaptivatePrime.Resources;
using Xamarin.Forms;

namespace CaptivatePrime.BaseVIew.Converters
{
    static class TileValues
    {
        public static readonly Color Text = Color.FromHex("#4B4B4B");

        public static readonly Color Locked = Color.FromHex("#B3B3B3");

        public static readonly Color Progress = Color.FromHex("#1473E6");

        public static readonly Color Completed = Color.FromHex("#54BD54");

        public static readonly Color Overdue = Color.FromHex("#FA5555");

        public static bool IsTrue(object value)
        {
            return value is bool b ? b : bool.TryParse(value as string, out b) && b;
        }

        public static double Number(object value)
        {
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
        }
    }

    /// <summary>
    /// A tile's status value: its text when the parameter is "True", whether it is set for a
    /// visibility, and otherwise its text colour (transparent when there is none).
    /// </summary>
    public class StatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value?.ToString();
            if (TileValues.IsTrue(parameter))
            {
                return text ?? string.Empty;
            }
            if (targetType == typeof(bool))
            {
                return !string.IsNullOrEmpty(text);
            }
            return string.IsNullOrEmpty(text) ? Color.Transparent : TileValues.Text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// A tile's description. Single value: the value as text (e.g. a count). Multi value (locked,
    /// enrolled, start date available, expiry date, completion %): nothing when locked, "Not
    /// Enrolled", the expiry date before the start, "Completed" at 100%, else "N% complete".
    /// </summary>
    public class CourseTileDescriptionConverter : IValueConverter, IMultiValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString() ?? string.Empty;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 5 || TileValues.IsTrue(values[0]))
            {
                return string.Empty;
            }
            if (!TileValues.IsTrue(values[1]))
            {
                return Strings.NotEnrolledButton;
            }
            if (!TileValues.IsTrue(values[2]))
            {
                return values[3]?.ToString() ?? string.Empty;
            }
            var completion = TileValues.Number(values[4]);
            return completion >= 100 ? Strings.Completed : string.Format(Strings.ProgressValue, completion);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // One way only: null leaves the sources as they are.
            return null;
        }
    }

    /// <summary>
    /// The description's colour from (locked, enrolled, start date available, time remaining,
    /// completion %, expiry date): grey when locked or not enrolled, green when completed, red
    /// when no time remains, else the text colour.
    /// </summary>
    public class TextColorConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 5 || TileValues.IsTrue(values[0]) || !TileValues.IsTrue(values[1]))
            {
                return TileValues.Locked;
            }
            if (TileValues.Number(values[4]) >= 100)
            {
                return TileValues.Completed;
            }
            if (values[3] != null && TileValues.Number(values[3]) <= 0)
            {
                return TileValues.Overdue;
            }
            return TileValues.Text;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // One way only: null leaves the sources as they are.
            return null;
        }
    }

    /// <summary>
    /// The cover laid over a tile: half-white on a locked tile, none otherwise.
    /// </summary>
    public class WhiteTextBoxConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return TileValues.IsTrue(value) ? Color.White.MultiplyAlpha(0.5) : Color.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The ring's progress colour: grey when locked, blue otherwise.
    /// </summary>
    public class ColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return TileValues.IsTrue(value) ? TileValues.Locked : TileValues.Progress;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The ring's track colour: light grey when locked, light blue otherwise.
    /// </summary>
    public class CircleColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (TileValues.IsTrue(value) ? TileValues.Locked : TileValues.Progress).MultiplyAlpha(0.3);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// A completion percentage (0-100) as a progress bar's fraction (0-1).
    /// </summary>
    public class DisintegrationAmtConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Math.Max(0, Math.Min(1, TileValues.Number(value) / 100));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return TileValues.Number(value) * 100;
        }
    }
}
