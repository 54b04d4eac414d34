/*
 * Holds a board record read from the JSON API, with a name, a state and the board's skills. Each
 * setter goes through RaiseAndSetIfChanged, so bound views hear of a change only when the new
 * value differs.
 */
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class BoardModel : PrimeJsonApiResponseBase
    {
        string _name;

        string _state;

        ReactiveList<Skill> _skills;


        [DataMember]
        public string Name
        {
            get { return _name; }
            set
            {
                this.RaiseAndSetIfChanged(ref _name, value);
            }
        }

        [DataMember]
        public string State
        {
            get { return _state; }
            set
            {
                this.RaiseAndSetIfChanged(ref _state, value);
            }
        }

        /// <summary>
        /// Filled from the "skills" relationship named in JsApiRel.
        /// </summary>
        [DataMember,JsApiRel("skills")]
        public ReactiveList<Skill> Skills
        {
            get { return _skills; }
            set
            {
                this.RaiseAndSetIfChanged(ref _skills, value);
            }
        }
    }
}
