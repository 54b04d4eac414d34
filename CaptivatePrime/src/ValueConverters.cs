/*
 * The value converters that Converters.xaml and LearnerPage.xaml declare with the local: prefix
 * and that no other file defines. Each one turns the bound model value (learning object, enrolment,
 * module, badge, user, notification...) into the text, colour, size, image or visibility that the
 * binding's target property needs. Converters given the target view as ConverterParameter use it
 * to draw the grey skeleton bar while the value is still missing, or to hide an empty line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Utils;
using Xamarin.Forms;

namespace CaptivatePrime
{
    /// <summary>
    /// Shared helpers of the converters below.
    /// </summary>
    internal static class ConverterHelpers
    {
        public const string ServerDateFormat = "MM/dd/yyyy HH:mm:ss";

        /// <summary>
        /// Reads a server date ("MM/dd/yyyy HH:mm:ss", UTC) or a DateTime; null when there is none.
        /// </summary>
        public static DateTime? ParseDate(object value)
        {
            if (value is DateTime dateTime)
            {
                return dateTime == default(DateTime) ? (DateTime?)null : dateTime;
            }
            var text = value as string;
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            var styles = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
            if (DateTime.TryParseExact(text, ServerDateFormat, CultureInfo.InvariantCulture, styles, out dateTime)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, styles, out dateTime))
            {
                return dateTime;
            }
            return null;
        }

        public static string FormatDate(DateTime date, CultureInfo culture)
        {
            return date.ToLocalTime().ToString("MMM dd, yyyy", culture ?? CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// The grey bar shown in place of a label whose data has not arrived yet.
        /// </summary>
        public static void ShowPlaceholder(object parameter, double width)
        {
            if (parameter is VisualElement view)
            {
                view.BackgroundColor = Color.LightGray;
                view.WidthRequest = width;
                view.HeightRequest = 10;
            }
        }

        /// <summary>
        /// Undoes ShowPlaceholder: a size request of -1 lets the view measure its content again.
        /// </summary>
        public static void ClearPlaceholder(object parameter)
        {
            if (parameter is VisualElement view && view.BackgroundColor == Color.LightGray)
            {
                view.BackgroundColor = Color.Transparent;
                view.WidthRequest = -1;
                view.HeightRequest = -1;
            }
        }

        public static void SetVisible(object parameter, bool visible)
        {
            if (parameter is VisualElement view)
            {
                view.IsVisible = visible;
            }
        }

        public static bool HasContent(object value)
        {
            switch (value)
            {
                case null:
                    return false;
                case string text:
                    return !string.IsNullOrWhiteSpace(text);
                case IEnumerable items:
                    return items.Cast<object>().Any();
                default:
                    return true;
            }
        }

        public static string Join(IEnumerable<string> parts)
        {
            return parts == null ? string.Empty : string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        public static LearningObjectType? ToLoType(object value)
        {
            if (value is LearningObjectType type)
            {
                return type;
            }
            if (value is string text && Enum.TryParse(text, true, out LearningObjectType parsed))
            {
                return parsed;
            }
            return (value as LearningObject)?.LoType;
        }

        /// <summary>
        /// The localised, account-renamed name of a learning object type; empty for none.
        /// </summary>
        public static string TypeName(LearningObjectType? type)
        {
            switch (type)
            {
                case LearningObjectType.course:
                    return Helper.Instance.GetTerminology(Strings.Course);
                case LearningObjectType.learningProgram:
                    return Helper.Instance.GetTerminology(Strings.LP);
                case LearningObjectType.certification:
                    return Helper.Instance.GetTerminology(Strings.Certificaion);
                case LearningObjectType.jobAid:
                    return Helper.Instance.GetTerminology(Strings.JobAids);
                default:
                    return string.Empty;
            }
        }

        public static IList<string> SkillNames(IEnumerable<LearningObjectSkill> skills)
        {
            return skills?.Select(s => s?.skillLevel?.Skills?.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        }

        /// <summary>
        /// The start button's text for an enrolment state, as on the course page.
        /// </summary>
        public static string EnrolledButtonText(string state)
        {
            switch (state)
            {
                case "ENROLLED":
                    return Strings.StartButton;
                case "STARTED":
                    return Strings.ContinueButton;
                case "WAITING":
                    return Strings.WaitlistedButton;
                case "PENDING_APPROVAL":
                    return Strings.PendingApprovalButton;
                default:
                    return Strings.RevisitButton;
            }
        }

        /// <summary>
        /// The text of a home-screen card button bound to a learning object or to its enrolment.
        /// </summary>
        public static string CardButtonText(object value)
        {
            if (value is LearningObjectInstanceEnrollment enrolment)
            {
                return enrolment.State == "ENROLLED" ? Strings.StartButton : Strings.ContinueButton;
            }
            if (value is LearningObject lo)
            {
                return lo.EnrolledLO != null ? EnrolledButtonText(lo.EnrolledLO.State) : Helper.Instance.RecoButtonValue(lo);
            }
            return string.Empty;
        }

        public static string Progress(LearningObjectInstanceEnrollment enrolment)
        {
            return enrolment == null ? string.Empty : Math.Round(enrolment.ProgressPercent) + "% " + Strings.Complete;
        }

        /// <summary>
        /// A width for the current interface language: the longer-worded languages get more room.
        /// </summary>
        public static double WidthForLanguage(double normal, double longer, double longest)
        {
            switch (CultureInfo.CurrentUICulture.Name)
            {
                case "de-DE":
                case "pl-PL":
                case "ru-RU":
                    return longest;
                case "fr-FR":
                case "it-IT":
                case "es-ES":
                case "pt-BR":
                case "nl-NL":
                case "tr-TR":
                    return longer;
                default:
                    return normal;
            }
        }

        public static int Points(object value)
        {
            int points;
            return int.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out points) ? points : 0;
        }
    }

    #region Booleans, nulls and lists

    public class BooleanNegation : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool flag && flag);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool flag && flag);
        }
    }

    /// <summary>
    /// True when there is a value: a non-blank string, a non-empty list or any other object.
    /// </summary>
    public class IsNotNullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConverterHelpers.HasContent(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// True when the string is null or empty (shows the "no description" line).
    /// </summary>
    public class StringEmptyNull : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.IsNullOrEmpty(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// True when the bound list has at least one item.
    /// </summary>
    public class ListAvailable : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is IEnumerable items && !(value is string) && items.Cast<object>().Any();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Height of a non-scrolling list: its item count times the row height of the ListView given
    /// as parameter (40 when there is none).
    /// </summary>
    public class ListHeight : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var count = (value as IEnumerable)?.Cast<object>().Count() ?? 0;
            var rowHeight = (parameter as ListView)?.RowHeight ?? 40;
            return (double)(count * (rowHeight > 0 ? rowHeight : 40));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Runs its converters in order, each one's output feeding the next (see Converters.xaml).
    /// </summary>
    public class ValueConverterGroup : List<IValueConverter>, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            for (var i = 0; i < Count; i++)
            {
                value = this[i].Convert(value, i == Count - 1 ? targetType : typeof(object), parameter, culture);
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            for (var i = Count - 1; i >= 0; i--)
            {
                value = this[i].ConvertBack(value, i == 0 ? targetType : typeof(object), parameter, culture);
            }
            return value;
        }
    }

    /// <summary>
    /// Hands a list's ItemAppearing event to a command as the item that appeared; for a flow
    /// (tile) list, whose rows hold several items, the row's first item.
    /// </summary>
    public class ListViewItemAppearingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var item = (value as ItemVisibilityEventArgs)?.Item ?? value;
            if (item is IEnumerable row && !(item is string))
            {
                return row.Cast<object>().FirstOrDefault();
            }
            return item;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    #endregion

    #region Learning object type, skills and effectiveness

    public class LearningObjTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConverterHelpers.TypeName(ConverterHelpers.ToLoType(value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    public class IsJobAid : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConverterHelpers.ToLoType(value) == LearningObjectType.jobAid;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The effectiveness badge shows when the account enables it, and not on job aids or on
    /// skeleton rows.
    /// </summary>
    public class ShouldShowEffectivenessIndex : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var type = ConverterHelpers.ToLoType(value);
            return Helper.Instance.ShouldShowEffectivenessIndex()
                && type.HasValue && type != LearningObjectType.jobAid && type != LearningObjectType.none;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The effectiveness index as short text, one decimal at most (4.5, 3).
    /// </summary>
    public class EffectiveIndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double index;
            if (value == null || !double.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out index))
            {
                return string.Empty;
            }
            return index.ToString("0.#", culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// First step of the SkillName group: a learning object's skills as their names. A missing
    /// list (skeleton row) gives an empty list, so ValueSeperationList draws the grey bar; a list
    /// without names gives null, so the line stays empty.
    /// </summary>
    public class GenerateSkillName : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return new List<string>();
            }
            var names = ConverterHelpers.SkillNames(value as IEnumerable<LearningObjectSkill>);
            return names != null && names.Count > 0 ? names : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Skills of a recommended learning object, comma separated; the label given as parameter is
    /// hidden when there are none.
    /// </summary>
    public class RecSkillName : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = ConverterHelpers.Join(ConverterHelpers.SkillNames(value as IEnumerable<LearningObjectSkill>));
            ConverterHelpers.SetVisible(parameter, text.Length > 0);
            return text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    #endregion

    #region Learning object cards and rows

    /// <summary>
    /// A name or type text; while it is missing (skeleton row) the label given as parameter
    /// becomes a grey bar.
    /// </summary>
    public class NoLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string ?? value?.ToString();
            if (string.IsNullOrEmpty(text))
            {
                ConverterHelpers.ShowPlaceholder(parameter, 150);
                return string.Empty;
            }
            ConverterHelpers.ClearPlaceholder(parameter);
            return text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// "Course | 40% Complete" for a learning object row: its type, then its progress once
    /// enrolled. A skeleton row (type none) turns the parameter label into a grey bar.
    /// </summary>
    public class LOTypeProgressConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var lo = value as LearningObject;
            var type = ConverterHelpers.TypeName(lo?.LoType);
            if (type.Length == 0)
            {
                ConverterHelpers.ShowPlaceholder(parameter, 100);
                return string.Empty;
            }
            ConverterHelpers.ClearPlaceholder(parameter);
            return lo.EnrolledLO == null ? type : type + " | " + ConverterHelpers.Progress(lo.EnrolledLO);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// "Skill A, Skill B | 40% Complete" for an enrolled learning object (its type when it has
    /// no skills). A skeleton row turns the parameter label into a grey bar.
    /// </summary>
    public class LOSkillProgressConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var lo = value as LearningObject;
            if (lo == null || lo.LoType == LearningObjectType.none)
            {
                ConverterHelpers.ShowPlaceholder(parameter, 150);
                return string.Empty;
            }
            ConverterHelpers.ClearPlaceholder(parameter);
            var skills = ConverterHelpers.Join(ConverterHelpers.SkillNames(lo.LearningObjSkills));
            var text = skills.Length > 0 ? skills : ConverterHelpers.TypeName(lo.LoType);
            return lo.EnrolledLO == null ? text : text + " | " + ConverterHelpers.Progress(lo.EnrolledLO);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The button of a recommendation card: the enrolment's next step once enrolled, else
    /// Start or Explore as Helper.RecoButtonValue decides.
    /// </summary>
    public class RecoButtonName : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConverterHelpers.CardButtonText(value as LearningObject);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Width of a card button bound to a learning object or an enrolment, grown to fit its text.
    /// </summary>
    public class ImmersiveButtonWidth : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = ConverterHelpers.CardButtonText(value);
            var fontSize = text.Length > 12 ? 12 : 14;
            return Math.Max(80.0, text.Length * fontSize * 0.6 + 32);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Font size of the same card button: smaller for long texts.
    /// </summary>
    public class ImmersiveButtonFont : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConverterHelpers.CardButtonText(value).Length > 12 ? 12.0 : 14.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The add/tick icon of a recommendation card shows when the card can be enrolled in
    /// directly (Start), or already was (tick or failure icon).
    /// </summary>
    public class EnrollCardIconVisible : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var lo = value as LearningObject;
            if (lo == null || lo.LoType == LearningObjectType.none)
            {
                return false;
            }
            return lo.EnrolledLO != null || lo.LOEnrollFailed || Helper.Instance.RecoButtonValue(lo) == Strings.Start;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The dot before a card's duration shows when there is a duration and something (a date or
    /// authors) before it.
    /// </summary>
    public class IsDotVisible : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var lo = value as LearningObject;
            return lo != null && lo.Duration > 0
                && (ConverterHelpers.HasContent(lo.AuthorNames) || ConverterHelpers.HasContent(lo.DatePublished));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// A duration in seconds as "1 h 5 min" in the app's unit words; empty for none.
    /// </summary>
    public class MinutesConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double seconds;
            if (value == null || !double.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds <= 0)
            {
                return string.Empty;
            }
            var minutes = (int)Math.Ceiling(seconds / 60);
            if (minutes < 60)
            {
                return minutes + Strings.Minutes;
            }
            return minutes / 60 + Strings.Hours + (minutes % 60 > 0 ? " " + minutes % 60 + Strings.Minutes : string.Empty);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Total time of a list of modules, sub-items or resources, in seconds (fed to TimeConverter
    /// by the calTimeConvert group).
    /// </summary>
    public class CalculateCumulativeTime : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double total = 0;
            foreach (var item in (value as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                switch (item)
                {
                    case LearningObjectResource module:
                        total += module.ModuleTime;
                        break;
                    case LearningObject lo:
                        total += lo.LOTime;
                        break;
                    case Resource resource:
                        total += resource.DesiredDuration;
                        break;
                    case double seconds:
                        total += seconds;
                        break;
                }
            }
            return total;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Author names, comma separated; the label given as parameter is hidden when there are none.
    /// </summary>
    public class AuthorList : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = ConverterHelpers.Join(value as IEnumerable<string>);
            ConverterHelpers.SetVisible(parameter, text.Length > 0);
            return text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// A publication date as "Mar 05, 2019"; the label given as parameter is hidden without one.
    /// </summary>
    public class DatePublishedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var date = ConverterHelpers.ParseDate(value);
            ConverterHelpers.SetVisible(parameter, date.HasValue);
            return date.HasValue ? ConverterHelpers.FormatDate(date.Value, culture) : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The reasons of a recommendation, each translated when the string table has it as a key.
    /// </summary>
    public class LocalisedReason : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var reasons = value is string single ? new[] { single } : value as IEnumerable<string>;
            return ConverterHelpers.Join(reasons?.Select(r =>
                string.IsNullOrWhiteSpace(r) ? r : Strings.ResourceManager.GetString(r.Trim(), culture) ?? r));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    #endregion

    #region Due dates

    /// <summary>
    /// First step of DueDateConverter: a due date string (or DateTime) as a DateTime, or null.
    /// </summary>
    public class DueDate : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConverterHelpers.ParseDate(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is DateTime date ? date.ToString(ConverterHelpers.ServerDateFormat, CultureInfo.InvariantCulture) : value;
        }
    }

    /// <summary>
    /// Second step of DueDateConverter: a due DateTime as "Due: Mar 05, 2019"; empty for none.
    /// </summary>
    public class DueDateLocalised : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is DateTime date && date != default(DateTime)
                ? Strings.DueWithColon + " " + ConverterHelpers.FormatDate(date, culture)
                : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Both steps at once: a due date string as "Due: Mar 05, 2019".
    /// </summary>
    public class LocalisedDueDate : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var date = ConverterHelpers.ParseDate(value);
            return date.HasValue ? Strings.DueWithColon + " " + ConverterHelpers.FormatDate(date.Value, culture) : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    #endregion

    #region Modules, sessions and submissions

    /// <summary>
    /// True for classroom and virtual classroom modules (they have sessions, seats, instructors
    /// and a QR check-in). The bound ModuleType is already in the account's terms.
    /// </summary>
    public class ClassroomConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var type = value as string;
            return !string.IsNullOrEmpty(type)
                && (type == "Classroom" || type == "Virtual Classroom"
                    || type == Helper.Instance.GetTerminology(Strings.Classroom)
                    || type == Helper.Instance.GetTerminology(Strings.VirtualClassroom));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// True for activity modules.
    /// </summary>
    public class ActivityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var type = value as string;
            return !string.IsNullOrEmpty(type)
                && (type == "Activity" || type == Helper.Instance.GetTerminology(Strings.Activity));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// A module's picture from its image key (content type such as "PDF", or "generic").
    /// </summary>
    public class ModuleImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var key = value as string;
            return ImageSource.FromFile((string.IsNullOrWhiteSpace(key) ? "generic" : key.Trim().ToLowerInvariant()) + ".png");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// A job aid's picture, from the learning object's JobAidImage key (or the key itself).
    /// </summary>
    public class JobAidImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var key = value is LearningObject lo ? lo.JobAidImage : value as string;
            return new ModuleImageConverter().Convert(key, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// A module may be reset when it is completed and its course allows resets.
    /// </summary>
    public class ModuleResetConvertor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is LearningObjectResource module)
            {
                return module.CanReset && module.ResetEnabled;
            }
            return value is bool flag && flag;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// A session's date and time, "Mar 05, 2019 9:00 AM - 11:30 AM" in local time. The label
    /// given as parameter is hidden when the session has no start.
    /// </summary>
    public class DateTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var resource = value as Resource;
            if (resource == null || resource.DateStart == default(DateTime))
            {
                ConverterHelpers.SetVisible(parameter, false);
                return string.Empty;
            }
            ConverterHelpers.SetVisible(parameter, true);
            culture = culture ?? CultureInfo.CurrentUICulture;
            var start = resource.DateStart.ToLocalTime();
            var text = start.ToString("MMM dd, yyyy h:mm tt", culture);
            if (resource.CompletionDeadline > resource.DateStart)
            {
                var end = resource.CompletionDeadline.ToLocalTime();
                text += " - " + end.ToString(end.Date == start.Date ? "h:mm tt" : "MMM dd, yyyy h:mm tt", culture);
            }
            return text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Instructor names, comma separated; the label given as parameter is hidden when there are
    /// none.
    /// </summary>
    public class InstructorNameConverter : AuthorList
    {
    }

    /// <summary>
    /// The state of a module's file submission as text.
    /// </summary>
    public class SubmissionStateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value as string)
            {
                case null:
                case "":
                    return Strings.NotSubmitted;
                case "PENDING_APPROVAL":
                    return Strings.PendingApprovalButton;
                case "APPROVED":
                case "COMPLETED":
                    return Strings.Approved;
                case "REJECTED":
                    return Strings.Rejected;
                default:
                    return value;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The colour of that state: grey before submission, amber while pending, green approved,
    /// red rejected.
    /// </summary>
    public class SubmissionColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value as string)
            {
                case "PENDING_APPROVAL":
                    return Color.FromHex("#F5A623");
                case "APPROVED":
                case "COMPLETED":
                    return Color.FromHex("#55B36F");
                case "REJECTED":
                    return Color.FromHex("#EE1C25");
                default:
                    return Color.FromHex("#898989");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The submission icon of a module row: submitted once a file is pending or approved, the
    /// upload icon otherwise.
    /// </summary>
    public class SubmissionImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var state = value as string;
            var submitted = state == "PENDING_APPROVAL" || state == "APPROVED" || state == "COMPLETED";
            return ImageSource.FromFile(submitted ? "submitted.png" : "upload_file_border.png");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The "Upload file" link shows until a file is pending or approved (again after a
    /// rejection).
    /// </summary>
    public class ShowFileUploadConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var state = value as string;
            return state != "PENDING_APPROVAL" && state != "APPROVED" && state != "COMPLETED";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    #endregion

    #region Filters, job aids and downloads

    /// <summary>
    /// The heading of the filter page's skill or tag list with its count, "SKILLS (12)", as the
    /// filter view model writes it before the lists arrive.
    /// </summary>
    public class FilterConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var count = (value as IEnumerable)?.Cast<object>().Count() ?? 0;
            var title = (parameter as string) == "Tags"
                ? Strings.FilterTags
                : Helper.Instance.GetTerminology(Strings.FilterSkills).ToUpper();
            return title + " (" + count + ")";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The word beside a job aid's add/remove icon.
    /// </summary>
    public class JobAidIconLabel : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as string) == "removeJobAid.png" ? Strings.Remove : Strings.Add;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The word beside the download icon: Downloaded once the green icon shows.
    /// </summary>
    public class DownloadText : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as string) == "downloadGreen.png" ? Strings.Downloaded : Strings.Download;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Download progress (0 to 1) as a whole percentage, "45%".
    /// </summary>
    public class DownloadPercentString : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var progress = value is double fraction ? fraction : 0;
            return (int)Math.Round(Math.Max(0, Math.Min(1, progress)) * 100) + "%";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The player's loading indicator shows while loading, except on iOS for a downloaded course
    /// (it plays at once from the device).
    /// </summary>
    public class IsLoadingPlayerVisible : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var loading = value is bool flag && flag;
            return loading && !(Device.RuntimePlatform == Device.iOS && Helper.Instance.IsLODownloaded);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The in-page video element is shown only on iOS (Android plays in its own activity).
    /// </summary>
    public class IOSVideoVisible : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Device.RuntimePlatform == Device.iOS && (value == null || (value is bool flag && flag));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    #endregion

    #region Profile, badges and gamification

    /// <summary>
    /// A user's avatar, or the default picture when there is none (or only an SVG).
    /// </summary>
    public class UserImage : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var url = value as string;
            if (string.IsNullOrWhiteSpace(url) || url.Contains(".svg"))
            {
                return ImageSource.FromFile("profile_default.png");
            }
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && !uri.IsFile
                ? ImageSource.FromUri(uri)
                : ImageSource.FromFile(url);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// A badge's status word (put into the "Status" format): completed once achieved.
    /// </summary>
    public class BadgeStatus : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.IsNullOrEmpty(value as string) ? Strings.InProgressButton : Strings.Completed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// A badge row's second line: "Completed on Mar 05, 2019", or what is left to complete.
    /// </summary>
    public class BadgeCompletion : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var badge = value as UserBadge;
            if (badge == null)
            {
                return string.Empty;
            }
            var achieved = ConverterHelpers.ParseDate(badge.DateAchieved);
            if (achieved.HasValue)
            {
                return Strings.Completed + " " + Strings.on + " " + ConverterHelpers.FormatDate(achieved.Value, culture);
            }
            return badge.ToComplete?.Name ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Width of the badge name next to the PDF | BADGE links, narrower where those words are long.
    /// </summary>
    public class BadgeNameWidth : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConverterHelpers.WidthForLanguage(200, 180, 170);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Width of the masthead's Learn more button; zero (hidden) without an action link.
    /// </summary>
    public class LearnMoreButtonWidth : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool hasUrl && hasUrl ? ConverterHelpers.WidthForLanguage(100, 120, 140) : 0.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The level reached with the earned points, with UserInfo's bands (1500, 2500, 3500, 5000).
    /// </summary>
    public class GamificationLevel : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var points = ConverterHelpers.Points(value);
            return points >= 5000 ? Strings.Platinum
                : points >= 3500 ? Strings.Gold
                : points >= 2500 ? Strings.Silver
                : Strings.Bronze;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The level's medal picture, as UserInfo.BadgeLevelImage names it.
    /// </summary>
    public class GamificationImage : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var points = ConverterHelpers.Points(value);
            var file = points >= 5000 ? "Platinum.png" : points >= 3500 ? "Gold.png" : points >= 2500 ? "Silver.png" : "Bronze.png";
            return ImageSource.FromFile(file);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Earned points with digit grouping, "1,250"; 0 when none.
    /// </summary>
    public class GamificationPoints : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConverterHelpers.Points(value).ToString("N0", culture ?? CultureInfo.CurrentUICulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    #endregion

    #region Text, notifications and announcements

    /// <summary>
    /// Changes a text's case: upper by default, "lower" or "title" as parameter.
    /// </summary>
    public class CaseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            if (text == null)
            {
                return string.Empty;
            }
            var textInfo = (culture ?? CultureInfo.CurrentUICulture).TextInfo;
            switch ((parameter as string)?.ToLowerInvariant())
            {
                case "lower":
                    return textInfo.ToLower(text);
                case "title":
                    return textInfo.ToTitleCase(textInfo.ToLower(text));
                default:
                    return textInfo.ToUpper(text);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// An announcement's sent date, "Mar 05, 2019 9:00 AM" in local time.
    /// </summary>
    public class AnnouncementDateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var date = ConverterHelpers.ParseDate(value);
            return date.HasValue
                ? date.Value.ToLocalTime().ToString("MMM dd, yyyy h:mm tt", culture ?? CultureInfo.CurrentUICulture)
                : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// A notification's icon: announcements have their own, others show read or unread.
    /// </summary>
    public class NotificationIcon : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var notification = value as PushNotificationData;
            if (notification?.Channel == "announcement::received")
            {
                return "announcement.png";
            }
            var read = notification?.Read ?? (value is bool flag && flag);
            return read ? "read.png" : "unread.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// A notification row's background: tinted until read.
    /// </summary>
    public class NotificationBgColour : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var read = value is PushNotificationData notification ? notification.Read : value is bool flag && flag;
            return read ? Color.White : Color.FromHex("#EAF2FB");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// A doughnut legend's text, "Overdue (3)"; empty for the grey skeleton slices.
    /// </summary>
    public class DoughnutConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var slice = value as DoughnutModel;
            if (slice == null || string.IsNullOrEmpty(slice.Value))
            {
                return string.Empty;
            }
            return slice.Name + " (" + slice.Value + ")";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The notes line of the course overview: the number of notes, or that there are none.
    /// </summary>
    public class CourseOverviewNoteMessageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var count = value is int number ? number : (value as IEnumerable)?.Cast<object>().Count() ?? 0;
            return count > 0 ? count.ToString(culture ?? CultureInfo.CurrentUICulture) : Strings.NoItems;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Where a calendar day carries sessions, its marker colour (the app's blue); transparent
    /// otherwise. Takes a count, a list or a flag.
    /// </summary>
    public class MarkerConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var marked = value is int count ? count > 0 : value is bool flag ? flag : ConverterHelpers.HasContent(value);
            return marked ? Color.FromHex("#4283D0") : Color.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    #endregion
}
