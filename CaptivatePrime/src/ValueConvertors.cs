/*
 * Xamarin.Forms value converters for XAML bindings: each turns an enrollment, learning object,
 * resource, timestamp, byte count or duration into display text, a FormattedString, a width, a
 * color string, an image file name or a visibility flag. Localized text comes from
 * Resources.Strings, and language and terminology come from Helper.Instance. Timestamps are parsed
 * with the fixed invariant pattern "MM/dd/yyyy HH:mm:ss". The last four converters run similar
 * checks on a resource's MultipleAttempt settings and LearnerAttemptInfo, but in different orders,
 * so their results can differ for the same resource. Every converter is one-way: ConvertBack
 * throws NotSupportedException.
 */
using System;
using System.Globalization;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    /// <summary>
    /// This returns Value to the Progress Bar
    /// </summary>
    public class NoProgressConverter : IValueConverter
    {
        /// <summary>
        /// Returns a bool for visibility and, as a side effect, restyles the Label passed as the
        /// converter parameter. The value is cast directly, so null passes through, but a non-null
        /// object of another type throws InvalidCastException.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var lo = (LearningObjectInstanceEnrollment)value;
            // A missing enrollment, or one that is WAITING or PENDING_APPROVAL, hides the target
            // and leaves the label untouched.
            if (lo == null || lo.State == "WAITING" || lo.State == "PENDING_APPROVAL")
            {
                return false;
            }
            else if (lo.State == null)
            {
                // With no state, the label becomes an empty light-gray bar 100 wide and 10 high.
                // The parameter must be a Label for these property sets to work.
                if (parameter != null)
                {
                    (parameter as Label).BackgroundColor = Color.LightGray;
                    (parameter as Label).WidthRequest = 100;
                    (parameter as Label).HeightRequest = 10;
                    (parameter as Label).Text = string.Empty;

                    return true;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                // Any other state shows the formatted progress percentage. Setting the width and
                // height requests to -1 returns them to automatic sizing, which undoes the fixed
                // bar size set in the null-state branch when a recycled label is reused.
                if (parameter != null)
                {
                    Label label = parameter as Label;
                    (parameter as Label).Text = string.Format(CaptivatePrime.Resources.Strings.ProgressValue, lo.ProgressPercent.ToString());
                    label.BackgroundColor = Color.Transparent;
                    label.WidthRequest = -1;
                    label.HeightRequest = -1;
                }
                // The result is true whether or not a label was supplied.
                return true;
            }
        }

        /// <summary>
        /// One-way converter: binding back is not supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class PostTimeConverter : IValueConverter
    {
        /// <summary>
        /// Turns a timestamp string into a relative "time ago" text that uses only the largest
        /// non-zero unit.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            // The value must be a string in exactly this pattern, or ParseExact throws
            // FormatException. The parsed DateTime has an unspecified kind, and ToLocalTime treats
            // such values as UTC.
            DateTime dt = DateTime.ParseExact((String)value, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            var date = dt.ToLocalTime();
            TimeSpan t = DateTime.Now - date;
            String result = "";
            // Days are capped at 7 and prefixed with "> " beyond that. For example, 10 days yields
            // "> 7" followed by the Days and Ago strings, while 3 days yields "3" followed by the
            // same strings.
            if (t.Days > 0)
            {
                String pre = "";
                int days = t.Days > 7 ? 7 : t.Days;
                if (t.Days > 7)
                {
                    pre = "> ";
                }
                result = pre + days.ToString() + Resources.Strings.Days + Resources.Strings.Ago;
            }
            else
            {
                // Only one unit is shown. A gap of 2 hours 30 minutes yields the hour count 2, and
                // the minutes are dropped.
                if (t.Hours > 0)
                {
                    int hours = t.Hours;
                    result = hours.ToString() + Resources.Strings.Hours + Resources.Strings.Ago;
                }
                else if (t.Minutes > 0)
                {
                    int minutes = (t.Minutes);
                    result = minutes.ToString() + Resources.Strings.Minutes + Resources.Strings.Ago;
                }
                else if (t.Seconds > 0)
                {
                    // Under one second, or for a timestamp in the future where all components are
                    // zero or negative, result stays empty.
                    result = (t.Seconds).ToString() + Resources.Strings.Seconds + Resources.Strings.Ago;
                }
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converts the profile type to the string to display in the Learner Progile Page
    /// </summary>
    public class ProfileTypeConvertor : IValueConverter
    {
        /// <summary>
        /// Localizes the two known profile types in either of two exact casings. Any other string
        /// is returned unchanged, and null gives an empty string. A non-string value throws on the
        /// cast.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var type = String.Empty;
            var s = (string)value;
            if (s == null) return string.Empty;
            if (s.Equals("Learner") || s.Equals("learner"))
            {
                type = Resources.Strings.Learner;
            }
            else if (s.Equals("admin") || s.Equals("Admin"))
            {
                type = Resources.Strings.Admin;
            }
            else
            {
                type = s;
            }
            return type;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class PDFBadgeButtonWidth : IValueConverter
    {
        /// <summary>
        /// The bound value and parameter are ignored. The width depends only on the preferred
        /// language: 140 for Italian or Spanish, 150 for German, and 120 otherwise. It is returned
        /// as a double.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var width = 120.0;
            var lang = Helper.Instance.GetPreferredLanguage();
            if (lang.Equals("it-IT") || lang.Equals("es-ES"))
            {
                width = 140;
            }
            else if (lang.Equals("de-DE"))
            {
                width = 150;
            }

            return width;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converts the number of sub learning objects into string to be displayed in the sub learning objects page
    /// </summary>
    public class SubLOCountConverter : IValueConverter
    {
        /// <summary>
        /// Builds a section heading from a tag in the parameter and the bound count's ToString. For
        /// example, tag "prereq" with value 3 gives the Prerequisites terminology, two spaces, and
        /// "3".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                var count = value.ToString();
                if (parameter != null)
                {
                    var tag = (string)parameter;
                    if (tag.Equals("prereq"))
                    {
                        // Each label is passed through Helper.Instance.GetTerminology before the
                        // count is appended.
                        return Helper.Instance.GetTerminology(Resources.Strings.Prerequisites) + "  " + count;
                    }
                    else if (tag.Equals("prework"))
                    {
                        return Helper.Instance.GetTerminology(Resources.Strings.Prework) + "  " + count;
                    }
                    else if (tag.Equals("corecontent"))
                    {
                        return Helper.Instance.GetTerminology(Resources.Strings.CoreContent) + "  " + count;
                    }
                    else if (tag.Equals("testout"))
                    {
                        return Helper.Instance.GetTerminology(Resources.Strings.TestOut) + "  " + count;
                    }
                    else if (tag.Equals("courses"))
                    {
                        return Helper.Instance.GetTerminology(Resources.Strings.Courses) + "  " + count;
                    }
                    else if(tag.Equals("myskills"))
                    {
                        // Only "myskills" wraps the count in parentheses, so 5 becomes "(5)".
                        return Helper.Instance.GetTerminology(Resources.Strings.MySkills) + "  " + string.Format("({0})", count);
                    }
                    else return string.Empty;
                }
            }
            // Reached when the value or the parameter is null. An unrecognized tag also yields an
            // empty string, but through the inner else.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class SocialFeedViewAllButtonWidth : IValueConverter
    {
        /// <summary>
        /// Like PDFBadgeButtonWidth, this ignores the binding and picks a width from the preferred
        /// language. It uses 76 by default, 120 for the first group of languages and 140 for Polish
        /// or Russian.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var width = 76.0;
            var lang = Helper.Instance.GetPreferredLanguage();
            // A null or empty language returns the default before any Equals call.
            if (string.IsNullOrEmpty(lang))
            {
                return width;
            }
            if (lang.Equals("fr-FR") || lang.Equals("it-IT") || lang.Equals("de-DE") || lang.Equals("tr-TR") || lang.Equals("nl-NL") || lang.Equals("pt-BR") || lang.Equals("ja-JP"))
            {
                width = 120;
            }
            else if (lang.Equals("pl-PL") || lang.Equals("ru-RU"))
            {
                width = 140;
            }

            return width;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Completion statuses of the Courses in Discover Page
    /// </summary>
    public class TileViewCompletionDetails : IValueConverter
    {
        /// <summary>
        /// Builds the colored status line for a course tile. The checks below run in sequence and
        /// each later match replaces string1, so their order decides what is shown.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // FormattedString converts implicitly from a string, so this starts as an empty
            // formatted string. It is also what the outer catch returns if an exception is raised
            // before any branch assigns.
            FormattedString string1 = (FormattedString)"";
            try
            {
                LearningObject lo = (LearningObject)value;

                // The early exits return different kinds of result: an empty string for no object,
                // and null when there is no enrollment.
                if (lo == null)
                    return "";

                if (lo.EnrolledLO == null)
                    return null;

                // Completed courses show a green "Completed on <date>". Unlike the due-date
                // branches, the completion date is formatted without ToLocalTime.
                if (lo.EnrolledLO.State == "COMPLETED")
                {
                    string dueDate;
                    try
                    {
                        // Dates are parsed with the invariant culture; if the completion date fails
                        // to parse, the raw due date string is shown in its place.
                        var date = DateTime.ParseExact(lo.EnrolledLO.DateCompleted, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                        dueDate = date.ToString("MMM dd, yyyy", culture);
                    }
                    catch (Exception)
                    {
                        dueDate = lo.DueDate;
                    }
                    var string2 = new FormattedString
                    {
                        Spans = { new Span
                    {
                        Text = CaptivatePrime.Resources.Strings.Completed + " " + CaptivatePrime.Resources.Strings.on + " "+ dueDate ,
                        ForegroundColor = Color.Green
                    } }

                    };
                    string1 = string2;
                }

                // Enrolled courses with a due date show gray progress and due date. If State is
                // null, Equals throws here and the outer catch returns whatever string1 held at
                // that point.
                if (lo.DueDate != null && !lo.DueDate.Equals("") && lo.EnrolledLO.State.Equals("ENROLLED"))
                {
                    string dueDate;
                    try
                    {
                        var date = DateTime.ParseExact(lo.DueDate, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                        // The due date is converted to local time before it is formatted.
                        var dt = date.ToLocalTime();
                        dueDate = dt.ToString("MMM dd, yyyy", culture);
                    }
                    catch (Exception)
                    {
                        dueDate = lo.DueDate;
                    }

                    string1 = new FormattedString
                    {
                        Spans = { new Span
                    {
                        Text = lo.EnrolledLO.ProgressPercent + "% " + CaptivatePrime.Resources.Strings.Complete ,
                        ForegroundColor = Color.Gray
                    },
                    new Span
                    {
                        Text =  " | " + CaptivatePrime.Resources.Strings.DueWithColon + " " + dueDate,
                        ForegroundColor = Color.Gray
                    }
                }

                    };
                }

                // Started courses use the same layout as enrolled ones, but the progress span is
                // green instead of gray.
                if (lo.DueDate != null && !lo.DueDate.Equals("") && lo.EnrolledLO.State.Equals("STARTED"))
                {
                    String dueDate = null;
                    try
                    {
                        var date = DateTime.ParseExact(lo.DueDate, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                        dueDate = date.ToLocalTime().ToString("MMM dd, yyyy", culture);
                    }
                    catch (Exception)
                    {
                        dueDate = lo.DueDate;
                    }
                    string1 = new FormattedString
                    {
                        Spans = { new Span
                    {
                        Text = lo.EnrolledLO.ProgressPercent + "% " + CaptivatePrime.Resources.Strings.Complete ,
                        ForegroundColor = Color.Green
                    },
                    new Span
                    {
                            Text = " | " + CaptivatePrime.Resources.Strings.DueWithColon + " " + dueDate,
                        ForegroundColor = Color.Gray
                    }
                }

                    };
                }

                // Pending-approval courses show only the due date. The first span is empty and has
                // no color set.
                if (lo.DueDate != null && !lo.DueDate.Equals("") & lo.EnrolledLO.State != null && lo.EnrolledLO.State.Equals("PENDING_APPROVAL"))
                {
                    String dueDate = null;
                    try
                    {
                        var date = DateTime.ParseExact(lo.DueDate, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                        dueDate = date.ToLocalTime().ToString("MMM dd, yyyy", culture);
                    }
                    catch (Exception)
                    {
                        dueDate = lo.DueDate;
                    }
                    string1 = new FormattedString
                    {
                        Spans = { new Span
                    {
                        Text = ""
                    },
                    new Span
                    {
                        Text = CaptivatePrime.Resources.Strings.DueWithColon + " " + dueDate,
                        ForegroundColor = Color.Gray
                    }
                }

                    };
                }
                // With no due date, this runs last and replaces anything set above, including the
                // completed span, with a gray progress-only line.
                if (lo.DueDate == null || lo.DueDate.Equals(""))
                {
                    if (lo.EnrolledLO != null)
                    {
                        string1 = new FormattedString
                        {
                            Spans = { new Span
                            {
                                Text = lo.EnrolledLO.ProgressPercent + "% " + CaptivatePrime.Resources.Strings.Complete ,
                                ForegroundColor = Color.Gray
                            }
                        }
                        };
                    }
                }

            }
            catch (Exception)
            {
            }
            // Any exception inside the try is swallowed, so the caller always receives string1 as
            // it stood when the exception occurred.
            return string1;

        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class TimeConverter : IValueConverter
    {

        /// <summary>
        /// Formats a number of seconds as hours, minutes and seconds, and skips any zero part.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            var doubleAsStr = value.ToString();
            //check whether the value contains valid decimal value like 20, 20.0, 20.000 etc
            var duration = double.NegativeInfinity;
            // AllowDecimalPoint alone rejects signs and group separators, so "-5" or "1,000" fail
            // to parse. The culture passed in decides which character counts as the decimal point.
            if (!double.TryParse(doubleAsStr, System.Globalization.NumberStyles.AllowDecimalPoint, culture, out duration))
                duration = double.NegativeInfinity;
            // Unparsable input is handed back as the original object, not as a formatted string.
            if (duration.Equals(double.NegativeInfinity))
                return value;

            // Fractional seconds are lost in the Seconds component, so 59.9 displays as "59s".
            var timeSpan = TimeSpan.FromSeconds(duration);

            var result = "";
            // Parts are prepended from smallest to largest. A zero part adds nothing, so 3600
            // gives "1h " with a trailing space, and 0 gives an empty string.
            result = timeSpan.Seconds == 0 ? result : (timeSpan.Seconds.ToString() + "s");
            result = timeSpan.Minutes == 0 ? result : (timeSpan.Minutes.ToString() + "min " + result);
            // The hour part is added here only when there are no days, because the next step folds
            // hours into the day total.
            result = (timeSpan.Hours == 0 || timeSpan.Days != 0) ? result : (timeSpan.Hours.ToString() + "h " + result);
            // Whole days are turned into hours and added to the hour part, so 90000 seconds (1 day,
            // 1 hour) gives "25h ", while 3725 seconds gives "1h 2min 5s".
            result = timeSpan.Days == 0 ? result : (timeSpan.Days * 24 + timeSpan.Hours).ToString() + "h " + result;

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    public class RVButtonName : IValueConverter
    {
        /// <summary>
        /// Chooses the caption for the resume button from the enrollment state.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                var lo = (LearningObjectInstanceEnrollment)value;
                if (lo != null)
                {
                    // Only ENROLLED gets the start caption. Every other state, including an
                    // unlisted or null state, gets the continue caption.
                    if (lo.State == "ENROLLED")
                    {
                        return Resources.Strings.StartButton;
                    }
                    else if (lo.State == "STARTED")
                    {
                        return Resources.Strings.ContinueButton;
                    }
                    else if (lo.State == "WAITING")
                    {
                        return Resources.Strings.ContinueButton;
                    }                   
                    else if (lo.State == "PENDING_APPROVAL")
                    {
                        return Resources.Strings.ContinueButton;
                    }
                    else if (lo.State == "PENDING_SUBMISSION")
                    {
                        return Resources.Strings.ContinueButton;
                    }
                    else
                    {
                        return Resources.Strings.ContinueButton;
                    }

                }
            }
            // A null value falls through to the generic Start string, which is a different
            // resource from StartButton.
            return CaptivatePrime.Resources.Strings.Start;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converts the size in bytes to kb, mb or gb to.
    /// </summary>
    public class SizeConverter : IValueConverter
    {
        /// <summary>
        /// The value is unboxed directly, so it must be a boxed long. A boxed int throws
        /// InvalidCastException.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            long fileBytes = (long)value;
            // Units are binary (1024-based), and the largest unit that gives at least 1 is used.
            // For example, 1536 bytes gives "1.50 KB" and 5,242,880 bytes gives "5.00 MB".
            var gigabytes = fileBytes / 1073741824.0;
            if (gigabytes < 1)
            {
                var megabytes = fileBytes / 1048576.0;
                if (megabytes < 1)
                {
                    var kilobytes = fileBytes / 1024.0;
                    // Only exactly zero bytes shows "-". Any non-zero amount below 1 KB still
                    // prints as a fraction of a kilobyte.
                    if (kilobytes == 0)
                    {
                        return "-";
                    }

                    // "0.00" formats with the current culture, so the decimal separator follows
                    // the device settings.
                    return kilobytes.ToString("0.00") + " KB";
                }
                else
                {
                    return megabytes.ToString("0.00") + " MB";
                }
            }
            else
            {
                return gigabytes.ToString("0.00") + " GB";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class ReattemptLabelConverter : IValueConverter
    {
        /// <summary>
        /// Produces the remaining-attempts caption for a resource that allows multiple attempts.
        /// Resources without that setting, or without attempt info, get an empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var lo = value as LearningObjectResource;
            var returnString = "";
            var moduleNotFinished = CaptivatePrime.Resources.Strings.ModuleCompleted;
            var noAttemptsLeft = CaptivatePrime.Resources.Strings.NoAttemptsLeft;
            if (lo != null && lo.MultipleAttemptEnabled && lo.MultipleAttempt != null)
            {
                if (lo.LearnerAttemptInfo == null)
                {
                    return "";
                }

                // A successful completion with stop-on-success returns the ModuleCompleted text,
                // stored in the variable moduleNotFinished. This check runs before the
                // infinite-attempts check.
                if (lo.IsCompleted && lo.IsSuccessFul && lo.MultipleAttempt.StopAttemptOnSuccessfulComplete)
                {
                    return moduleNotFinished;
                }

                if (lo.MultipleAttempt.InfiniteAttempts)
                {
                    return returnString;
                }

                // For example, MaxAttemptCount 3 with 1 finished attempt gives "(2 " plus the Left
                // string and ")".
                var attemptsLeft = lo.MultipleAttempt.MaxAttemptCount - lo.LearnerAttemptInfo.AttemptsFinishedCount;
                // Only a difference of exactly zero maps to NoAttemptsLeft. Any other difference,
                // including a negative one, is printed inside the parentheses.
                if (attemptsLeft == 0)
                {
                    return noAttemptsLeft;
                }
                return returnString + "(" + attemptsLeft + " " + CaptivatePrime.Resources.Strings.Left + ")";
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class ReattemptBackgroundColorConverter : IValueConverter
    {
        /// <summary>
        /// Returns a color as an #AARRGGBB string. "none" has alpha 00 and is fully transparent,
        /// while "blue" has alpha 0x44 and is partly transparent. The partly transparent color is
        /// used only while the waiting period between attempts is still running.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var lo = value as LearningObjectResource;
            var none = "#00" + "000000";
            var blue = "#44"+"AAAAAA";
            if (lo != null && lo.MultipleAttemptEnabled && lo.MultipleAttempt != null)
            {
                if (lo.LearnerAttemptInfo == null)
                {
                    return none;
                }
                var attemptsLeft = lo.MultipleAttempt.MaxAttemptCount - lo.LearnerAttemptInfo.AttemptsFinishedCount;
                // The exhausted check is skipped for infinite attempts. This converter checks
                // exhaustion before success, the reverse of the label converter's order, although
                // both cases return none here.
                if (!lo.MultipleAttempt.InfiniteAttempts && attemptsLeft == 0)
                {
                    return none;
                }

                if (lo.IsCompleted && lo.IsSuccessFul && lo.MultipleAttempt.StopAttemptOnSuccessfulComplete)
                {
                    return none;
                }
                if (lo.MultipleAttempt.TimeBetweenAttempts > 0 && lo.LearnerAttemptInfo != null)
                {
                    // Both instants are converted to whole seconds since 1970-01-01. DateTime
                    // subtraction ignores DateTimeKind, so LastAttemptEndTime is compared as if it
                    // were UTC.
                    var nowTimeSpan = (DateTime.UtcNow - new DateTime(1970, 1, 1));
                    var now = (long)nowTimeSpan.TotalSeconds;
                    var lastAttemptCompleteTimeSpan = (lo.LearnerAttemptInfo.LastAttemptEndTime - new DateTime(1970, 1, 1));
                    var lastAttemptComplete = (long)lastAttemptCompleteTimeSpan.TotalSeconds;
                    // TimeBetweenAttempts is multiplied by 60, which treats it as minutes. With a
                    // value of 30, the highlight lasts until 1800 seconds after the last attempt
                    // ended.
                    var timediff = (lo.MultipleAttempt.TimeBetweenAttempts * 60) + lastAttemptComplete;
                    if (now < timediff)
                    {
                        return blue;
                    }
                }
            }
            return none;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class ReattemptImageSourceConverter : IValueConverter
    {
        /// <summary>
        /// Picks the reattempt icon file. It returns grey only for a successful completion with
        /// stop-on-success, or for zero attempts left when attempts are finite. Every other path
        /// returns blue.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var lo = value as LearningObjectResource;
            var blue = "gen_reattempt_blue.png";
            var grey = "gen_reattempt_grey.png";
            if (lo != null && lo.MultipleAttemptEnabled && lo.MultipleAttempt != null)
            {
                if (lo.LearnerAttemptInfo == null)
                {
                    // With no attempt info this gives blue, whereas the background converter
                    // returns transparent for the same resource.
                    return blue;
                }
                if (lo.IsCompleted && lo.IsSuccessFul && lo.MultipleAttempt.StopAttemptOnSuccessfulComplete)
                {
                    return grey;
                }
                // Unlike the label converter, this computes the difference before checking for
                // infinite attempts. The difference is ignored when attempts are infinite.
                var attemptsLeft = lo.MultipleAttempt.MaxAttemptCount - lo.LearnerAttemptInfo.AttemptsFinishedCount;
                if (!lo.MultipleAttempt.InfiniteAttempts && attemptsLeft == 0)
                {
                    return grey;
                }

                // Like the background converter, this compares the current time with the last
                // attempt's end plus TimeBetweenAttempts minutes.
                if (lo.MultipleAttempt.TimeBetweenAttempts > 0 && lo.LearnerAttemptInfo != null)
                {
                    var nowTimeSpan = (DateTime.UtcNow - new DateTime(1970, 1, 1));
                    var now = (long)nowTimeSpan.TotalSeconds;
                    var lastAttemptCompleteTimeSpan = (lo.LearnerAttemptInfo.LastAttemptEndTime - new DateTime(1970, 1, 1));
                    var lastAttemptComplete = (long)lastAttemptCompleteTimeSpan.TotalSeconds;
                    var timediff = (lo.MultipleAttempt.TimeBetweenAttempts * 60) + lastAttemptComplete;
                    if (now < timediff)
                    {
                        return blue;
                    }
                }
                return blue;
            }
            return blue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class SelfpacedConverter : IValueConverter
    {
        /// <summary>
        /// Returns whether the reattempt control applies to a resource. Any non-null parameter sets
        /// isNotSummary, which turns on the stricter checks below.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var lo = value as LearningObjectResource;
            var isNotSummary = parameter != null;
            if (lo != null && lo.MultipleAttemptEnabled && lo.MultipleAttempt != null)
            {
                // Without multiple attempts, settings or attempt info, the result is false
                // whatever the parameter.
                if (lo.LearnerAttemptInfo == null)
                {
                    return false;
                }

                // Without a parameter, the success and exhaustion checks are skipped, so any
                // resource with attempt info yields true.
                if (isNotSummary && lo.IsCompleted && lo.IsSuccessFul && lo.MultipleAttempt.StopAttemptOnSuccessfulComplete)
                {
                    return false;
                }

                // Infinite attempts return true before remaining attempts are computed.
                if (lo.MultipleAttempt.InfiniteAttempts)
                {
                    return true;
                }

                var attemptsLeft = lo.MultipleAttempt.MaxAttemptCount - lo.LearnerAttemptInfo.AttemptsFinishedCount;
                // As in the label converter, only exactly zero remaining attempts counts as
                // exhausted.
                if (isNotSummary && attemptsLeft == 0)
                {
                    return false;
                }

                return true;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
