/*
 * Holds a list of skill tag names from the API, with change tracking switched on for each list
 * assigned.
 */
using System;
using System.Runtime.Serialization;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class SkillsTagsAPIResponse : PrimeJsonApiResponseBase
    {
        ReactiveList<String> _names;
        [DataMember]
        public ReactiveList<String> Names
        {
            get { return _names; }
            set
            {
                this.RaiseAndSetIfChanged(ref _names, value);
                if (value != null)
                {
                    // Lets the list report changes inside its items; a null list is stored without
                    // this step.
                    value.ChangeTrackingEnabled = true;
                }
            }
        }
    }
}
