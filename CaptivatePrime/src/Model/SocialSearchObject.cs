/*
 * Holds a social search hit: its type and subtype as plain strings, a name, a state, and the board
 * it points to, filled from the "model" relationship. Unlike SearchObject, the subtype is kept as
 * text rather than mapped to an enum. Each setter raises change notification only when the value
 * differs.
 */
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime.Model
{
    public class SocialSearchObject : PrimeJsonApiResponseBase
    {
        string _modelSubType;

        string _modelType;

        string _name;

        string _state;

        /// <summary>
        /// Holds the related board's name, state and skills.
        /// </summary>
        BoardModel _boardDetails;

        [DataMember]
        public string ModelSubType
        {
            get { return _modelSubType; }
            set { this.RaiseAndSetIfChanged(ref _modelSubType, value); }
        }

        [DataMember]
        public string ModelType
        {
            get { return _modelType; }
            set { this.RaiseAndSetIfChanged(ref _modelType, value); }
        }

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { this.RaiseAndSetIfChanged(ref _name, value); }
        }

        [DataMember]
        public string State
        {
            get { return _state; }
            set { this.RaiseAndSetIfChanged(ref _state, value); }
        }

        [DataMember, JsApiRel("model")]
        public BoardModel BoardDetails
        {
            get { return _boardDetails; }
            set { this.RaiseAndSetIfChanged(ref _boardDetails, value); }
        }
    }
}
