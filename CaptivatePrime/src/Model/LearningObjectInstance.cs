/*
 * Models one instance of a learning object: its name, deadlines, state, feedback and resource
 * list. Setting a non-null CompletionDeadline also writes a tagged string into the inherited
 * PropChanged, which an enrollment holding this instance relays upward. InstanceTime adds up the
 * resources' module times whenever it is read.
 */
#region

using System.Linq;
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using Newtonsoft.Json;
using ReactiveUI;
using Xamarin.Forms;

#endregion

namespace CaptivatePrime.Model
{
    public class LearningObjectInstance : PrimeJsonApiResponseBase
    {
        private string _name;

        [DataMember]
        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        private string _completionDeadline;

        [DataMember]
        public string CompletionDeadline
        {
            set
            {
                this.RaiseAndSetIfChanged(ref _completionDeadline, value);
                if (value != null)
                {
                    // The tag names the changed field before the value. For example, value "X"
                    // becomes "CompletionDeadline:X", which lets a listener tell which field
                    // changed. A null deadline leaves PropChanged untouched.
                    this.PropChanged = "CompletionDeadline:"+ value.ToString();
                }
            }
            get => _completionDeadline;
        }

        private string _enrollmentDeadline;

        [DataMember]
        public string EnrollmentDeadline
        {
            get => _enrollmentDeadline;
            set => this.RaiseAndSetIfChanged(ref _enrollmentDeadline, value);
        }

        private string _imageurl;

        [DataMember]
        public string Imageurl
        {
            get => _imageurl;
            set => this.RaiseAndSetIfChanged(ref _imageurl, value);
        }

        private bool _isFlexible;

        [DataMember]
        public bool IsFlexible
        {
            get => _isFlexible;
            set => this.RaiseAndSetIfChanged(ref _isFlexible, value);
        }

        private string _state;

        [DataMember]
        public string State
        {
            get => _state;
            set => this.RaiseAndSetIfChanged(ref _state, value);
        }
        
        private string _instanceType;

        [DataMember]
        public string InstanceType
        {
            get => _instanceType;
            set => this.RaiseAndSetIfChanged(ref _instanceType, value);
        }

        private FeedbackInfo _l1FeedbackInfo;

        [DataMember]
        [JsApiRel("l1FeedbackInfo")]
        public FeedbackInfo L1FeedbackInfo
        {
            get => _l1FeedbackInfo;
            set => this.RaiseAndSetIfChanged(ref _l1FeedbackInfo, value);
        }

        private ReactiveList<LearningObjectResource> _lOResources;

        [DataMember]
        [JsApiRel("loResources")]
        public ReactiveList<LearningObjectResource> LOResources
        {
            get => _lOResources;
            set => this.RaiseAndSetIfChanged(ref _lOResources, value);
        }

        /// <summary>
        /// Recomputed on every read and never raised as a change, so bindings do not refresh when
        /// resources change. A null list gives 0. Null entries yield null, which Sum skips.
        /// Resources of 30 and 45 give 75.
        /// </summary>
        [JsonIgnore]
        public double InstanceTime => LOResources?.Sum(p => p?.ModuleTime) ?? 0;

        /// <summary>
        /// Not a DataMember, so it never comes from the API. No member here computes it; it keeps
        /// whatever value a caller assigns.
        /// </summary>
        private Color _tileColor;

        public Color TileColor
        {
            get => _tileColor;
            set => this.RaiseAndSetIfChanged(ref _tileColor, value);
        }
    }
}
