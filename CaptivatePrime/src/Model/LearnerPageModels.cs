/*
 * Data the learner page keeps in the local cache and logs: a filter choice (FilterItem) and one
 * step of the learner's path through the app (Breadcrumb).
 */
using ReactiveUI;

namespace CaptivatePrime.Model
{
    /// <summary>
    /// One part of a learner filter, e.g. Name "filter.loTypes" and Value "course".
    /// </summary>
    public class FilterItem : ReactiveObject
    {
        bool isSelected;

        public string Name { get; set; }

        public string Value { get; set; }

        public bool IsSelected
        {
            get => isSelected;
            set => this.RaiseAndSetIfChanged(ref isSelected, value);
        }
    }

    public class Breadcrumb
    {
        public string ActivityName { get; set; }

        public CaptivatePrime.Loggers.ActivityLogType ActivityLogType { get; set; }

        public string SelectedLanguage { get; set; }

        public string SubscriberGuid { get; set; }

        public string CourseName { get; set; }

        public string RegisterId { get; set; }
    }
}
