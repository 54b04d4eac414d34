/*
 * Holds a social post from the JSON API: its text and the user who wrote it, linked through the
 * "createdBy" relationship, with change notification on both.
 */
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using ReactiveUI;
namespace CaptivatePrime.Model
{
    public class SocialPost : PrimeJsonApiResponseBase
    {
        string _text;
        UserInfo _createdBy;

        [DataMember]
        public string Text
        {
            get { return _text; }
            set { this.RaiseAndSetIfChanged(ref _text, value); }
        }

        [DataMember, JsApiRel("createdBy")]
        public UserInfo CreatedBy
        {
            get
            {
                return _createdBy;
            }
            set { this.RaiseAndSetIfChanged(ref _createdBy, value); }
        }
    }
}
