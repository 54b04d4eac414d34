/*
 * The model for one content resource: its name, content and download URLs, zip size, locale,
 * schedule, location, seat limit and instructors. Each setter raises change events through the
 * shared base. The constructor wires up a reactive Duration that is recomputed whenever
 * CompletionDeadline or DateStart changes, so Duration is never set directly.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using ReactiveUI;
using Newtonsoft.Json;



namespace CaptivatePrime.Model
{
    public class Resource : PrimeJsonApiResponseBase
    {
        private string _name;
        private string _contentStructureInfoUrl;
        private string _contentType;

        private long _contentZipSize;
        private string _downloadUrl;
        private string _contentZipUrl;
        private double _desiredDuration;
        private string _locale;

        /// <summary>
        /// Both fields default to DateTime.MinValue until set, which makes Duration zero at first.
        /// </summary>
        private DateTime _completionDeadline;
        private DateTime _dateStart;

        private string _location;
        private string _seatLimit;

        private IList<string> _instructorNames;

        /// <summary>
        /// The backing helper for Duration; it exists only after the constructor has run.
        /// </summary>
        private ObservableAsPropertyHelper<TimeSpan> _duration;

        private string _internalResourceId;
        [DataMember]
        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        [DataMember]
        public string ContentStructureInfoUrl
        {
            get => _contentStructureInfoUrl;
            set => this.RaiseAndSetIfChanged(ref _contentStructureInfoUrl, value);
        }

        [DataMember]
        public string ContentType
        {
            get => _contentType;
            set => this.RaiseAndSetIfChanged(ref _contentType, value);
        }

        [DataMember]
        public long ContentZipSize
        {
            get => _contentZipSize;
            set => this.RaiseAndSetIfChanged(ref _contentZipSize, value);
        }

        [DataMember]
        public string DownloadUrl
        {
            get => _downloadUrl;
            set => this.RaiseAndSetIfChanged(ref _downloadUrl, value);
        }

        [DataMember]
        public string ContentZipUrl
        {
            get => _contentZipUrl;
            set => this.RaiseAndSetIfChanged(ref _contentZipUrl, value);
        }

        [DataMember]
        public double DesiredDuration
        {
            get => _desiredDuration;
            set => this.RaiseAndSetIfChanged(ref _desiredDuration, value);
        }

        [DataMember]
        public string Locale
        {
            get => _locale;
            set => this.RaiseAndSetIfChanged(ref _locale, value);
        }

        [DataMember]
        public DateTime CompletionDeadline
        {
            get => _completionDeadline;
            set => this.RaiseAndSetIfChanged(ref _completionDeadline, value);
        }

        [DataMember]
        public DateTime DateStart
        {
            get => _dateStart;
            set => this.RaiseAndSetIfChanged(ref _dateStart, value);
        }

        [DataMember]
        public string Location
        {
            get => _location;
            set => this.RaiseAndSetIfChanged(ref _location, value);
        }

        /// <summary>
        /// Held as a string, so the model neither parses nor bounds the limit.
        /// </summary>
        [DataMember]
        public string SeatLimit
        {
            get => _seatLimit;
            set => this.RaiseAndSetIfChanged(ref _seatLimit, value);
        }

        [DataMember]
        public IList<string> InstructorNames
        {
            get => _instructorNames;
            set => this.RaiseAndSetIfChanged(ref _instructorNames, value);
        }

        public Resource()
        {
            // Item1 carries CompletionDeadline and Item2 carries DateStart, in the order the
            // selectors are listed, whatever the lambda parameters are called, so the result is
            // deadline minus start. With a start of 09:00 and a deadline of 17:30 on the same day
            // the result is 8:30:00, and a deadline before the start gives a negative span.
            // WhenAnyValue emits the current values on subscription, so Duration has a value as
            // soon as the object is constructed. ToProperty raises PropertyChanged for Duration
            // whenever a new span is produced.
            _duration = this.WhenAnyValue(
                x => x.CompletionDeadline,
                x => x.DateStart,
                (start, end) => new Tuple<DateTime, DateTime>(start, end))
                .Where(x => !Equals(x.Item1, null) && !Equals(x.Item2, null))
                .Select(x => x.Item1.Subtract(x.Item2))
                .ToProperty(this, x => x.Duration);
        }

        /// <summary>
        /// Left out of JSON because it is derived and has no setter.
        /// </summary>
        [JsonIgnore]
        public TimeSpan Duration => _duration.Value;

        [DataMember]
        public string InternalResourceId
        {
            get => _internalResourceId;
            set => this.RaiseAndSetIfChanged(ref _internalResourceId, value);
        }
    }
}
