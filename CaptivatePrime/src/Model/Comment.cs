/*
 * Holds one comment's data as observable properties: each setter stores its value through
 * ReactiveUI's RaiseAndSetIfChanged, which raises PropertyChanged only when the new value differs
 * from the stored one. The dates are kept as unparsed strings, the vote and reply counts are plain
 * ints, and the related post and the author are held as nested objects.
 */
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using ReactiveUI;
namespace CaptivatePrime.Model
{
    public class Comment : PrimeJsonApiResponseBase
    {
        private string _dateCreated;
        [DataMember]
        public string DateCreated
        {
            get { return _dateCreated; }
            set { this.RaiseAndSetIfChanged(ref _dateCreated, value); }
        }

        private string _dateUpdated;
        [DataMember]
        public string DateUpdated
        {
            get { return _dateUpdated; }
            set { this.RaiseAndSetIfChanged(ref _dateUpdated, value); }
        }

        private int _downVote;
        [DataMember]
        public int DownVote
        {
            get { return _downVote; }
            set { this.RaiseAndSetIfChanged(ref _downVote, value); }
        }

        private string _text;
        [DataMember]
        public string Text
        {
            get { return _text; }
            set { this.RaiseAndSetIfChanged(ref _text, value); }
        }

        private int _upVote;
        [DataMember]
        public int UpVote
        {
            get { return _upVote; }
            set { this.RaiseAndSetIfChanged(ref _upVote, value); }
        }

        private int _replyCount;
        [DataMember]
        public int ReplyCount
        {
            get { return _replyCount; }
            set { this.RaiseAndSetIfChanged(ref _replyCount, value); }
        }

        /// <summary>
        /// Changing members inside the held PostResource does not go through this setter, so no
        /// change is raised for Resource itself; only assigning a different object does.
        /// </summary>
        private PostResource _resource;
        [DataMember]
        public PostResource Resource
        {
            get { return _resource; }
            set { this.RaiseAndSetIfChanged(ref _resource, value); }
        }

        private UserInfo _createdBy;
        /// <summary>
        /// CreatedBy is the only member here that also carries a JsApiRel attribute, naming
        /// "createdBy".
        /// </summary>
        [DataMember]
        [JsApiRel("createdBy")]
        public UserInfo CreatedBy
        {
            get { return _createdBy; }
            set { this.RaiseAndSetIfChanged(ref _createdBy, value); }
        }
    }
}
