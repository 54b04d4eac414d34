/*
 * What the learner page writes into its breadcrumbs and compares its reminder with: the app's
 * language (the UI culture unless set), the subscriber and registration ids of this install, and
 * the learner's saved reminder note.
 */
using System.Globalization;

namespace CaptivatePrime
{
    public static partial class Settings
    {
        public static string SelectedLanguage { get; set; } = CultureInfo.CurrentUICulture.Name;

        public static string SubscriberGUId { get; set; }

        public static string RegisterId { get; set; }

        public static string ReminderNote { get; set; }
    }
}
