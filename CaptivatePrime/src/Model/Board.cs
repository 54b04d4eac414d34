/*
 * Models a board read from the JSON API: creation and update dates, posting permission and type,
 * name, description, state and visibility, plus the creator and linked skills as related objects.
 * Each property stores into a private field and raises a change notice through ReactiveUI only
 * when the value differs, so bound views refresh on real changes.
 */
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class Board : PrimeJsonApiResponseBase
    {
        /// <summary>
        /// Both dates are kept as the strings received. Nothing here parses them, so any ordering
        /// or comparing has to parse them first.
        /// </summary>
        private string _dateCreated;
        private string _dateUpdated;
        private bool _postingAllowed;
        private string _description;
        private string _name;
        private string _postingType;
        private string _state;
        private string _visibility;
        private UserInfo _createdBy;
        private ReactiveList<Skill> _skills;
        
        [DataMember]
        public string DateCreated {
            get { return _dateCreated; }
            set { this.RaiseAndSetIfChanged(ref _dateCreated, value, nameof(DateCreated)); }
        }
        [DataMember]
        public string DateUpdated {
            get { return _dateUpdated; }
            set { this.RaiseAndSetIfChanged(ref _dateUpdated, value, nameof(DateUpdated)); }
        }
        [DataMember]
        public bool PostingAllowed
        {
            get { return _postingAllowed; }
            set { this.RaiseAndSetIfChanged(ref _postingAllowed, value, nameof(PostingAllowed)); }
        }
        [DataMember]
        public string Description
        {
            get { return _description; }
            set { this.RaiseAndSetIfChanged(ref _description, value, nameof(Description)); }
        }
        [DataMember]
        public string Name
        {
            get { return _name; }
            set { this.RaiseAndSetIfChanged(ref _name, value, nameof(Name)); }
        }
        [DataMember]
        public string PostingType
        {
            get { return _postingType; }
            set { this.RaiseAndSetIfChanged(ref _postingType, value, nameof(PostingType)); }
        }
        [DataMember]
        public string State
        {
            get { return _state; }
            set { this.RaiseAndSetIfChanged(ref _state, value, nameof(State)); }
        }
        [DataMember]
        public string Visibility
        {
            get { return _visibility; }
            set { this.RaiseAndSetIfChanged(ref _visibility, value, nameof(Visibility)); }
        }
        [DataMember]
        [JsApiRel("createdBy")]
        public UserInfo CreatedBy {
            get { return _createdBy; }
            set { this.RaiseAndSetIfChanged(ref _createdBy, value, nameof(CreatedBy)); }
        }
        [DataMember]
        [JsApiRel("skills")]
        public ReactiveList<Skill> Skills {
            get { return _skills; }
            set { this.RaiseAndSetIfChanged(ref _skills, value, nameof(Skills)); }
        }
    }
}
