/*
 * Holds a social search hit that points to a post, with type and subtype kept as strings and the
 * post itself read from the "model" relationship.
 */
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class SocialSearchPostObject : PrimeJsonApiResponseBase
    {
        string _modelSubType;

        string _modelType;

        Post _post;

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

        /// <summary>
        /// Uses the same "model" relationship name as the other search hit types, but typed as
        /// Post.
        /// </summary>
        [DataMember, JsApiRel("model")]
        public Post Post
        {
            get { return _post; }
            set { this.RaiseAndSetIfChanged(ref _post, value); }
        }
    }
}
