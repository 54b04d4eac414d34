/*
 * Holds a discussion post as the server sends it, with its attached media and the plain types for
 * poll options, counts and the user's own vote. Post and PostResource route every setter through
 * ReactiveUI's RaiseAndSetIfChanged, so a change notification fires only when a new value differs
 * from the stored one. The three poll types are bare holders with no notification. The lowercase
 * activity names on Post are computed on each read from the serialized properties, so they never
 * drift from them.
 */
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    /// <summary>
    /// Discussion post. CreatedBy and Parent are filled from JSON:API relationships, and the other
    /// fields come from attributes.
    /// </summary>
    public class Post : PrimeJsonApiResponseBase
    {
        /// <summary>
        /// Both dates stay as the raw strings from the payload, so any parsing, formatting or
        /// ordering is left to whoever reads them.
        /// </summary>
        private string _dateCreated;
        private string _dateUpdated;
        /// <summary>
        /// Vote counts default to 0 when the payload omits them, so a missing count reads the same
        /// as no votes.
        /// </summary>
        private int _downVote;
        private string _postingType;
        private string _state;
        private string _text;
        private int _upVote;

        /// <summary>
        /// Counts and flags are set from the server payload and are not recomputed locally.
        /// </summary>
        private int _commentCount;
        /// <summary>
        /// Kept as an unparsed string.
        /// </summary>
        private string _otherData;
        /// <summary>
        /// Poll statistics are kept as a raw string and parsed elsewhere.
        /// </summary>
        private string _pollStats;
        /// <summary>
        /// Held as a string, not an enum, so any value the server sends is kept unchanged.
        /// </summary>
        private string _myVoteStatus;
        private int _replyCount;
        /// <summary>
        /// These flags default to false when absent from the payload.
        /// </summary>
        private bool _isAnswered;
        private bool _isCurated;
        private bool _isCorrectAnswer;

        /// <summary>
        /// Resource and MyPoll stay null until the payload sets them, so readers must allow for
        /// null.
        /// </summary>
        private PostResource _resource;
        private PollOption _myPoll;

        private UserInfo _createdBy;
        /// <summary>
        /// Board relationship that holds this post.
        /// </summary>
        private Board _parent;

        /// <summary>
        /// RaiseAndSetIfChanged compares with default equality. Assigning "a" when DateCreated
        /// already holds "a" raises nothing.
        /// </summary>
        [DataMember]
        public string DateCreated
        {
            get => _dateCreated;
            set => this.RaiseAndSetIfChanged(ref _dateCreated, value);
        }
        [DataMember]
        public string DateUpdated
        {
            get => _dateUpdated;
            set => this.RaiseAndSetIfChanged(ref _dateUpdated, value);
        }
        [DataMember]
        public int DownVote
        {
            get => _downVote;
            set => this.RaiseAndSetIfChanged(ref _downVote, value);
        }
        [DataMember]
        public string PostingType
        {
            get => _postingType;
            set => this.RaiseAndSetIfChanged(ref _postingType, value);
        }
        [DataMember]
        public string State
        {
            get => _state;
            set => this.RaiseAndSetIfChanged(ref _state, value);
        }
        [DataMember]
        public string Text
        {
            get => _text;
            set => this.RaiseAndSetIfChanged(ref _text, value);
        }
        [DataMember]
        public int UpVote
        {
            get => _upVote;
            set => this.RaiseAndSetIfChanged(ref _upVote, value);
        }

        [DataMember]
        public int CommentCount
        {
            get => _commentCount;
            set => this.RaiseAndSetIfChanged(ref _commentCount, value);
        }
        [DataMember]
        public string OtherData
        {
            get => _otherData;
            set => this.RaiseAndSetIfChanged(ref _otherData, value);
        }
        [DataMember]
        public string PollStats
        {
            get => _pollStats;
            set => this.RaiseAndSetIfChanged(ref _pollStats, value);
        }
        [DataMember]
        public string MyVoteStatus
        {
            get => _myVoteStatus;
            set => this.RaiseAndSetIfChanged(ref _myVoteStatus, value);
        }
        [DataMember]
        public int ReplyCount
        {
            get => _replyCount;
            set => this.RaiseAndSetIfChanged(ref _replyCount, value);
        }
        [DataMember]
        public bool IsAnswered
        {
            get => _isAnswered;
            set => this.RaiseAndSetIfChanged(ref _isAnswered, value);
        }
        [DataMember]
        public bool IsCurated
        {
            get => _isCurated;
            set => this.RaiseAndSetIfChanged(ref _isCurated, value);
        }
        [DataMember]
        public bool IsCorrectAnswer
        {
            get => _isCorrectAnswer;
            set => this.RaiseAndSetIfChanged(ref _isCorrectAnswer, value);
        }

        /// <summary>
        /// Replacing Resource with a new object raises a change of Resource. Edits made inside the
        /// same PostResource raise only on that object.
        /// </summary>
        [DataMember]
        public PostResource Resource
        {
            get => _resource;
            set => this.RaiseAndSetIfChanged(ref _resource, value);
        }
        [DataMember]
        public PollOption MyPoll
        {
            get => _myPoll;
            set => this.RaiseAndSetIfChanged(ref _myPoll, value);
        }

        /// <summary>
        /// The relationship key must match the server's JSON:API name exactly, or the property
        /// stays null.
        /// </summary>
        [DataMember]
        [JsApiRel("createdBy")]
        public UserInfo CreatedBy
        {
            get => _createdBy;
            set => this.RaiseAndSetIfChanged(ref _createdBy, value);
        }

        [DataMember]
        [JsApiRel("parent")]
        public Board Parent
        {
            get => _parent;
            set => this.RaiseAndSetIfChanged(ref _parent, value);
        }

        /// <summary>
        /// The activity names of the post: its author, its id, its kind and the board it is on.
        /// </summary>
        public UserInfo author => CreatedBy;
        /// <summary>
        /// Id comes from the base response type. The alias adds no state.
        /// </summary>
        public string objectId => Id;
        public string verb => PostingType;
        /// <summary>
        /// A new PostTarget is built on every read. With Parent null, the ?. operators give a
        /// target whose targetId and targetType are both null instead of throwing. With a Parent
        /// whose Id is "b1", targetId is "b1".
        /// </summary>
        public PostTarget target => new PostTarget { targetId = Parent?.Id, targetType = Parent?.Type };
    }

    /// <summary>
    /// Media or content attached to a post.
    /// </summary>
    public class PostResource : PrimeJsonApiResponseBase
    {
        /// <summary>
        /// PostResource repeats Post's pattern: one backing field per property, each set through
        /// RaiseAndSetIfChanged.
        /// </summary>
        private string _contentType;
        private string _sourceUrl;
        private string _data;
        /// <summary>
        /// Duration defaults to 0 when not supplied.
        /// </summary>
        private int _duration;
        private string _state;

        [DataMember]
        public string ContentType
        {
            get => _contentType;
            set => this.RaiseAndSetIfChanged(ref _contentType, value);
        }
        [DataMember]
        public string SourceUrl
        {
            get => _sourceUrl;
            set => this.RaiseAndSetIfChanged(ref _sourceUrl, value);
        }
        [DataMember]
        public string Data
        {
            get => _data;
            set => this.RaiseAndSetIfChanged(ref _data, value);
        }
        [DataMember]
        public int Duration
        {
            get => _duration;
            set => this.RaiseAndSetIfChanged(ref _duration, value);
        }
        [DataMember]
        public string State
        {
            get => _state;
            set => this.RaiseAndSetIfChanged(ref _state, value);
        }
    }

    /// <summary>
    /// These poll types are plain DTOs. Their setters raise no change events, so a binding will not
    /// see later edits.
    /// </summary>
    public class PollOptions
    {
        /// <summary>
        /// A selectable poll choice: a numeric id and its display text.
        /// </summary>
        private int _id;
        private string _text;

        [DataMember]
        public int Id
        {
            get => _id;
            set => _id = value;
        }

        [DataMember]
        public string Text
        {
            get => _text;
            set => _text = value;
        }
    }

    /// <summary>
    /// Tally of votes for one poll option. A count with Id "3" matches the option whose int Id is 3
    /// only after converting between string and int.
    /// </summary>
    public class PollCount
    {
        /// <summary>
        /// The id is a string here, while PollOptions.Id and PollOption.OptionId are ints.
        /// </summary>
        private string _id;
        /// <summary>
        /// Count defaults to 0 when the payload omits it.
        /// </summary>
        private int _count;

        [DataMember]
        public string Id
        {
            get => _id;
            set => _id = value;
        }

        [DataMember]
        public int Count
        {
            get => _count;
            set => _count = value;
        }
    }

    /// <summary>
    /// The signed-in user's own poll choice. OptionId holds the chosen option's numeric id, and the
    /// creation date stays a raw string.
    /// </summary>
    public class PollOption
    {
        private string _dateCreated;
        /// <summary>
        /// OptionId is 0 when unset, so 0 cannot be told apart from a missing choice by this field
        /// alone.
        /// </summary>
        private int _optionId;

        [DataMember]
        public string DateCreated
        {
            get => _dateCreated;
            set => _dateCreated = value;
        }

        [DataMember]
        public int OptionId
        {
            get => _optionId;
            set => _optionId = value;
        }
    }
}
