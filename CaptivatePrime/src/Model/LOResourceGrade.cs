/*
 * Holds a learner's grade for one resource, and copies status flags derived from it onto the
 * linked resource when that resource is assigned.
 */
using System.Runtime.Serialization;
using ReactiveUI;
using CaptivatePrime.Services.Api;

namespace CaptivatePrime.Model
{
	public class LOResourceGrade : PrimeJsonApiResponseBase
	{
		private string _dateCompleted;

		[DataMember]
		public string DateCompleted
		{
			get => _dateCompleted;
			set => this.RaiseAndSetIfChanged(ref _dateCompleted, value);
		}

		private string _dateSuccess;

		[DataMember]
		public string DateSuccess
		{
			get => _dateSuccess;
			set => this.RaiseAndSetIfChanged(ref _dateSuccess, value);
		}

		private bool _hasPassed;

		[DataMember]
		public bool HasPassed
		{
			get => _hasPassed;
			set => this.RaiseAndSetIfChanged(ref _hasPassed, value);
		}

		private int _progressPercent;

		[DataMember]
		public int ProgressPercent
		{
			get => _progressPercent;
			set => this.RaiseAndSetIfChanged(ref _progressPercent, value);
		}

		private LearningObjectResource _lOResourceInfo;

		[DataMember]
        [JsApiRel("loResource")]
		public LearningObjectResource LOResourceInfo
		{
			get => _lOResourceInfo;
            // The flags are computed once, from the grade values present when the resource is
            // assigned. Later changes to the dates, ProgressPercent, HasPassed or ResetEnabled do
            // not update the resource, so those values must be set first. For example,
            // ProgressPercent 40, HasPassed false and ResetEnabled true give CanReset true and
            // ResetEnabled true.
            set
            {
                this.RaiseAndSetIfChanged(ref _lOResourceInfo, value);
                if (value != null)
                {
                    value.IsCompleted = DateCompleted != null;
                    value.IsSuccessFul = DateSuccess != null;
                    // Reset is offered only after some progress on a grade that is not passed.
                    // With 0 percent, or once passed, CanReset is false.
                    value.CanReset = ProgressPercent > 0 && !HasPassed;
                    value.IsCompletedAndSuccessful = DateCompleted != null && DateSuccess != null;
                    value.ResetEnabled = value.CanReset && ResetEnabled;
                }
            }
		}

        private bool _resetEnabled;
        public bool ResetEnabled
        {
            get => _resetEnabled;
            set => this.RaiseAndSetIfChanged(ref _resetEnabled,value);
        }

    }
}
