/*
 * Holds a skill tag with a name and an on/off status, both notifying bindings when they change.
 */
using System.Runtime.Serialization;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class SkillsTags : PrimeJsonApiResponseBase
    {
        string _name;

        bool _status;

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { this.RaiseAndSetIfChanged(ref _name, value); }
        }

        [DataMember]
        public bool Status
        {
            get { return _status; }
            set { this.RaiseAndSetIfChanged(ref _status, value); }
        }

        /// <summary>
        /// Goes through the setters, so a value that differs from the default raises a change
        /// notification.
        /// </summary>
        public SkillsTags(string name, bool state)
        {
            this.Name = name;
            this.Status = state;
        }
    }
}
