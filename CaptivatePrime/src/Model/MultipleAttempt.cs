/*
 * Carries the settings for repeated attempts as a serializable, change-notifying model, with Id
 * and Type taken from the shared base. Every setter stores the value and raises a property-change
 * event only when the value differs, so the properties can be bound directly.
 */
using System.Runtime.Serialization;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class MultipleAttempt : PrimeJsonApiResponseBase
    {
        private double _attemptDuration;
        private string _attemptEndCriteria;
        private int _maxAttemptCount;
        private bool _infiniteAttempts;
        private bool _stopAttemptOnSuccessfulComplete;
        private int _timeBetweenAttempts;

        [DataMember]
        public double AttemptDuration
        {
            get => _attemptDuration;
            set => this.RaiseAndSetIfChanged(ref _attemptDuration, value);
        }

        /// <summary>
        /// The criteria arrive as a plain string, and nothing here checks them against a fixed set
        /// of values.
        /// </summary>
        [DataMember]
        public string AttemptEndCriteria
        {
            get => _attemptEndCriteria;
            set => this.RaiseAndSetIfChanged(ref _attemptEndCriteria, value);
        }

        [DataMember]
        public int MaxAttemptCount
        {
            get => _maxAttemptCount;
            set => this.RaiseAndSetIfChanged(ref _maxAttemptCount, value);
        }

        /// <summary>
        /// This flag and MaxAttemptCount are stored independently, and the model enforces no
        /// relation between them.
        /// </summary>
        [DataMember]
        public bool InfiniteAttempts
        {
            get => _infiniteAttempts;
            set => this.RaiseAndSetIfChanged(ref _infiniteAttempts, value);
        }

        [DataMember]
        public bool StopAttemptOnSuccessfulComplete
        {
            get => _stopAttemptOnSuccessfulComplete;
            set => this.RaiseAndSetIfChanged(ref _stopAttemptOnSuccessfulComplete, value);
        }

        [DataMember]
        public int TimeBetweenAttempts
        {
            // An equal value is not stored again and raises no change event, so repeated sets from
            // a refresh stay quiet.
            get => _timeBetweenAttempts;
            set => this.RaiseAndSetIfChanged(ref _timeBetweenAttempts, value);
        }
    }
}
