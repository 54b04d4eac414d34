/*
 * Models a badge held by a user, linking to a Badge and a BadgeModel, and derives display state
 * from whether DateAchieved is filled in. The constructor wires TextColor and DownloadEnable to
 * DateAchieved so that both update when it changes. A null or empty date marks the badge as not
 * achieved.
 */
using System;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using Akavache;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using Newtonsoft.Json;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime.Model
{
    public class UserBadge : PrimeJsonApiResponseBase
    {
        private string _dateAchieved;
        private string _modelType;
        private Badge _badges;
        private BadgeModel _toComplete;
        private readonly ObservableAsPropertyHelper<Color> _textColor;
        private readonly ObservableAsPropertyHelper<bool> _downloadEnable;
        public UserBadge()
        {
            // TextColor is #6E6E6E while DateAchieved is null or empty and #306EB5 once it has
            // text. ModelType is watched too, so a change to it re-runs the selector, but it never
            // affects the result.
            _textColor = this.WhenAnyValue(x => x.DateAchieved, x => x.ModelType).Select(x=>String.IsNullOrEmpty(x.Item1) ? Color.FromHex("#6E6E6E") : Color.FromHex("#306EB5")).ToProperty(this, x => x.TextColor);
            
            // True exactly when DateAchieved has text: "" gives false, and any non-empty string
            // gives true whatever its format.
            _downloadEnable = this.WhenAnyValue(x => x.DateAchieved, x => x.ModelType).Select(x =>
            {
                if (!String.IsNullOrEmpty(x.Item1))
                {
                    return true;
                }
                return false;
            }).ToProperty(this, x => x.DownloadEnable);
        }
        [DataMember]
        public string DateAchieved
        {
            get { return _dateAchieved; }
            set { this.RaiseAndSetIfChanged(ref _dateAchieved, value, nameof(DateAchieved)); }
        }
        [DataMember]
        public string ModelType {
            get { return _modelType; }
            set { this.RaiseAndSetIfChanged(ref _modelType, value, nameof(ModelType)); }
        }

        [DataMember]
        [JsApiRel("badge")]
        public Badge Badges
        {
            get { return _badges; }
            set { this.RaiseAndSetIfChanged(ref _badges, value, nameof(Badges)); }
        }
        [DataMember]
        [JsApiRel("model")]
        public BadgeModel ToComplete
        {
            get { return _toComplete; }
            set { this.RaiseAndSetIfChanged(ref _toComplete, value, nameof(ToComplete)); }
        }

        /// <summary>
        /// Both derived values are excluded from JSON and only read the helpers set up in the
        /// constructor.
        /// </summary>
        [JsonIgnore]
        public Color TextColor => _textColor.Value;

        [JsonIgnore]
        public bool DownloadEnable => _downloadEnable.Value;
    }
    
    public class Badge : PrimeJsonApiResponseBase
    {
        private string _name;
        private string _imageUrl;

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { this.RaiseAndSetIfChanged(ref _name, value, nameof(Name)); }
        }
        [DataMember]
        public string ImageUrl {
            get { return _imageUrl; }
            set { this.RaiseAndSetIfChanged(ref _imageUrl, value, nameof(ImageUrl)); }
        }

    }
    
    /// <summary>
    /// A named model linked to one Skill through the key "skill"; Skills holds a single object, not
    /// a list.
    /// </summary>
    public class BadgeModel:PrimeJsonApiResponseBase
    {
        private string _name;
        private Skill _skills;
        [DataMember]
        public string Name
        {
            get { return _name; }
            set { this.RaiseAndSetIfChanged(ref _name, value, nameof(Name)); }
        }
        [DataMember]
        [JsApiRel("skill")]
        public Skill Skills {
            get { return _skills; }
            set {
                this.RaiseAndSetIfChanged(ref _skills, value, nameof(Skills));
            }
        }
    }
}
