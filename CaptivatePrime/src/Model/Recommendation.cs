using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    /// <summary>
    /// Recommended learning object together with its reason lines.
    /// </summary>
    public class Recommendation : PrimeJsonApiResponseBase
    {
        private IList<string> _reason;

        private LearningObject _lO;

        private IDisposable _lOSubscription;

        [DataMember]
        public IList<string> Reason
        {
            get => _reason;
            set => this.RaiseAndSetIfChanged(ref _reason, value);
        }

        [DataMember]
        [JsApiRel("learningObject")]
        public LearningObject LO
        {
            get => _lO;
            set
            {
                this.RaiseAndSetIfChanged(ref _lO, value);
                _lOSubscription?.Dispose();
                _lOSubscription = null;
                if (value != null)
                {
                    // Forwards PropChanged on the learning object as a change of LO so bindings
                    // refresh. The subscription is disposed when LO is replaced.
                    _lOSubscription = value.WhenAnyValue(e => e.PropChanged).Subscribe(e => { this.RaisePropertyChanged("LO"); });
                }
            }

        }

        public bool IsJobAid
        {
            get
            {
                // Throws if LO is null.
                return LO.LoType == LearningObjectType.jobAid;
            }
        }


        /// <summary>
        /// The home's names for a card: LO under another name, the list it came from, the cards of
        /// a list to open, whether that list checks its page size, where the card came from and
        /// the pathway it enrols in.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public LearningObject learningObject { get => LO; set => LO = value; }
        public string listType { get; set; }
        public List<Recommendation> items { get; set; }
        public bool checkPageSize { get; set; }
        public string @ref { get; set; }
        public PathwayPlan pathwayPlan { get; set; }
    }
}
