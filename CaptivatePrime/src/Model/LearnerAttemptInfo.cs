/*
 * Tracks a learner's attempts: how many attempts have finished, the current attempt number and
 * when the last attempt ended, each notifying through RaiseAndSetIfChanged.
 */
using System;
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class LearnerAttemptInfo : PrimeJsonApiResponseBase
    {
        private int _attemptsFinishedCount;
        private int _currentAttemptNumber;
        /// <summary>
        /// DateTime is a value type, so until it is set, LastAttemptEndTime reads as
        /// DateTime.MinValue rather than null.
        /// </summary>
        private DateTime _lastAttemptEndTime;

        [DataMember]
        public int AttemptsFinishedCount
        {
            get => _attemptsFinishedCount;
            set => this.RaiseAndSetIfChanged(ref _attemptsFinishedCount, value);
        }

        [DataMember]
        public int CurrentAttemptNumber
        {
            get => _currentAttemptNumber;
            set => this.RaiseAndSetIfChanged(ref _currentAttemptNumber, value);
        }

        [DataMember]
        public DateTime LastAttemptEndTime
        {
            get => _lastAttemptEndTime;
            set => this.RaiseAndSetIfChanged(ref _lastAttemptEndTime, value);
        }
    }
}
