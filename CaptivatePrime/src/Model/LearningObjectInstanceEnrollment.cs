/*
 * Models a learner's enrollment in a learning object instance. It holds progress, dates, state,
 * the enrolled instance and one grade per resource. The constructor derives ProgressBar from
 * ProgressPercent. The instance setter relays the instance's PropChanged into this object's
 * PropChanged. The grades setter copies this enrollment's ResetEnabled onto each grade, so
 * ResetEnabled must be set before LOResourceGrades for the value to reach the grades, and from
 * there their resources.
 */
#region

using System;
using CaptivatePrime.Services.Api;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using ReactiveUI;

#endregion

namespace CaptivatePrime.Model
{
    public class LearningObjectInstanceEnrollment : PrimeJsonApiResponseBase
    {
        private double _progressPercent;

        [DataMember]
        public double ProgressPercent
        {
            get => _progressPercent;
            set => this.RaiseAndSetIfChanged(ref _progressPercent, value);
        }

        /// <summary>
        /// Assigned once in the constructor; ProgressBar reads its current value.
        /// </summary>
        private readonly ObservableAsPropertyHelper<double> _progressBar;

        [JsonIgnore]
        public double ProgressBar => _progressBar.Value;

        private string _dateCompleted;

        [DataMember]
        public string DateCompleted
        {
            get => _dateCompleted;
            set => this.RaiseAndSetIfChanged(ref _dateCompleted, value);
        }

        private DateTime _dateEnrolled;

        [DataMember]
        public DateTime DateEnrolled
        {
            get => _dateEnrolled;
            set => this.RaiseAndSetIfChanged(ref _dateEnrolled, value);
        }

        private string _state;

        [DataMember]
        public string State
        {
            get => _state;
            set => this.RaiseAndSetIfChanged(ref _state, value);
        }

        private LearningObjectInstance _enrolledLOInstance;

        private IDisposable _enrolledLOInstanceSubscription;

        [DataMember]
        [JsApiRel("loInstance")]
        public LearningObjectInstance EnrolledLOInstance
        {
            get => _enrolledLOInstance;
            // Each assignment of a non-null instance adds a new subscription that relays the
            // instance's PropChanged, prefixed, into this object's PropChanged; the previous
            // subscription is disposed first.
            set
            {
                this.RaiseAndSetIfChanged(ref _enrolledLOInstance, value);
                _enrolledLOInstanceSubscription?.Dispose();
                // Cleared so that assigning null leaves no reference to a subscription that is
                // already disposed.
                _enrolledLOInstanceSubscription = null;
                if (value != null)
                {
                    // WhenAnyValue emits the current value as soon as it is subscribed, so
                    // assignment immediately writes "EnrolledLOInstance:" plus the instance's
                    // present PropChanged. An instance value "CompletionDeadline:X" arrives here
                    // as "EnrolledLOInstance:CompletionDeadline:X".
                    _enrolledLOInstanceSubscription = value.WhenAnyValue(e => e.PropChanged).Subscribe(e =>
                    {
                        this.PropChanged= "EnrolledLOInstance:"+ e;
                        
                    });
                }
                
            }
        }

        private IList<LOResourceGrade> _lOResourceGrades;

        [DataMember]
        [JsApiRel("loResourceGrades")]
        public IList<LOResourceGrade> LOResourceGrades
        {
            get => _lOResourceGrades;
            set
            {
                this.RaiseAndSetIfChanged(ref _lOResourceGrades, value);
                // All serves only as a loop. The lambda returns true for every grade, so no grade
                // is skipped. The value is copied once, and later changes to ResetEnabled are not
                // pushed to the grades.
                if (value != null)
                    value.All(y =>
                    {
                        y.ResetEnabled = ResetEnabled;
                        return true;
                    });
            }
        }

        public LearningObjectInstanceEnrollment()
        {
            // Maps a percentage to a fraction, for example 75 to 0.75. The helper raises
            // ProgressBar changes whenever ProgressPercent changes.
            _progressBar = this.WhenAnyValue(x => x.ProgressPercent)
                .Select(x => x / 100)
                .ToProperty(this, x => x.ProgressBar);
        }

        /// <summary>
        /// Not a DataMember; it keeps whatever value a caller assigns, and it is read when the
        /// grades are assigned.
        /// </summary>
        private bool _resetEnabled;

        public bool ResetEnabled
        {
            get => _resetEnabled;
            set => this.RaiseAndSetIfChanged(ref _resetEnabled, value);
        }
    }
}
