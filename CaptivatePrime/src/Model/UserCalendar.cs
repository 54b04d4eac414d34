/*
 * Holds a calendar entry from the JSON API: course type, name, start date text, enrollment, month
 * and quarter, plus the course itself through the "course" relationship. Settable values notify
 * bindings via RaiseAndSetIfChanged. dueDate parses DateStart on each read, and endTime is a plain
 * property without notification.
 */
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class UserCalendar : PrimeJsonApiResponseBase
    {
        string _courseType;

        string _courseName;

        string _dateStart;

        bool _enrolled;

        /// <summary>
        /// Public backing field for Month; writing it directly skips the change notification that
        /// the Month setter raises.
        /// </summary>
        public int _month;

        /// <summary>
        /// Works as _month does, here for Quarter.
        /// </summary>
        public int _quarter;

        LearningObject _course;

        [DataMember]
        public string CourseType
        {
            get { return _courseType; }
            set { this.RaiseAndSetIfChanged(ref _courseType, value); }
        }

        [DataMember]
        public string CourseName
        {
            get { return _courseName; }
            set { this.RaiseAndSetIfChanged(ref _courseName, value); }
        }

        [DataMember]
        public string DateStart
        {
            get { return _dateStart; }
            set { this.RaiseAndSetIfChanged(ref _dateStart, value); }
        }

        [DataMember]
        public bool Enrolled
        {
            get { return _enrolled; }
            set { this.RaiseAndSetIfChanged(ref _enrolled, value); }
        }

        [DataMember]
        public int Month
        {
            get { return _month; }
            set { this.RaiseAndSetIfChanged(ref _month, value); }
        }

        [DataMember]
        public int Quarter
        {
            get { return _quarter; }
            set { this.RaiseAndSetIfChanged(ref _quarter, value); }
        }

        /// <summary>
        /// Holds the full learning object for this entry.
        /// </summary>
        [DataMember, JsApiRel("course")]
        public LearningObject Course
        {
            get { return _course; }
            set
            {
                this.RaiseAndSetIfChanged(ref _course, value);
            }
        }

        /// <summary>
        /// DateStart read as a local time (MinValue when it does not parse), and the end time in
        /// ticks when known.
        /// </summary>
        public System.DateTime dueDate => System.DateTime.TryParse(DateStart, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : System.DateTime.MinValue;
        public long? endTime { get; set; }
    }
}
