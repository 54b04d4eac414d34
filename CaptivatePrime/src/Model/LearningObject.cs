/*
 * Models one learning item from the Prime JSON API as a ReactiveUI object that cards and detail
 * views bind to. Plain properties hold the deserialized data and raise change notifications. The
 * constructor wires pipelines that turn that data into read-only derived values: tile index,
 * background, icons, enrollment state and download visibility. Every derived helper is created in
 * the constructor, so each has a value once construction ends and updates when its inputs change.
 * Changes inside the enrollment are relayed through EnrolledLO. Total time is recalculated from
 * the enrollment, the instances or the sub-items, and a few lower-case members give alternate
 * names for the same data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using Newtonsoft.Json;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime.Model
{
    /// <summary>
    /// Extends the API base response type. Members tagged JsApiRel carry a relationship name such
    /// as "instances" next to the data they hold.
    /// </summary>
    public class
        LearningObject :
            PrimeJsonApiResponseBase
    {
        private string _name;
        private string _description;

        private LearningObjectType _loType;

        private string _effectiveModifiedDate;

        private string _datePublished;

        private double _duration;

        private bool _isSubLoOrderEnforced;

        private bool _isPrerequisiteEnforced;

        private bool _moduleResetEnabled;

        private bool _isFromVendor;

        private bool _isMqaEnabled;

        private double _effectivenessIndex;

        private string _imageUrl;

        private string _bannerUrl;

        private string _overview;

        private bool _isExternal;

        private bool _isEnhancedLP;

        private IList<string> _authorNames;

        private double _loTime;

        private bool _activityIndicatorVisible;

        private bool _loEnrollFailed;
        /// <summary>
        /// Twelve background keys. A tile's Index (0 to 11) picks one to build
        /// "tile_background_&lt;key&gt;.png", and getRandomNumber picks one when no usable image or
        /// banner URL is present.
        /// </summary>
        static List<string> tileImages = new List<string>()
        {
            "455d88",
            "487789",
            "4d728f",
            "65747b",
            "6aa0aa",
            "7390a5",
            "787c80",
            "84767e",
            "859072",
            "a2988f",
            "bdb4b4",
            "bfa47a"
        };


        /// <summary>
        /// Twelve colors parsed from the same keys, in the same order as tileImages, so one index
        /// addresses both lists.
        /// </summary>
        static List<Color> tilecolors = new List<Color>()
        {
            Color.FromHex("455d88"),
            Color.FromHex("487789"),
            Color.FromHex("4d728f"),
            Color.FromHex("65747b"),
            Color.FromHex("6aa0aa"),
            Color.FromHex("7390a5"),
            Color.FromHex("787c80"),
            Color.FromHex("84767e"),
            Color.FromHex("859072"),
            Color.FromHex("a2988f"),
            Color.FromHex("bdb4b4"),
            Color.FromHex("bfa47a")
        };


        /// <summary>
        /// Each helper holds the latest output of a constructor pipeline and is read through the
        /// matching property further down.
        /// </summary>
        readonly ObservableAsPropertyHelper<string> _jobAidIcon;
        readonly ObservableAsPropertyHelper<string> _imageSource;
        readonly ObservableAsPropertyHelper<int> _index;


        readonly ObservableAsPropertyHelper<string> _emptyTileIcon;
        readonly ObservableAsPropertyHelper<string> _downloadIcon;
        long _lOSize;
        string _jobAidImage;
        bool _isAvailableOffline;
        bool _enableOffline;
        bool _downloadVisible;
        bool _jobAidDownloadVisible;
        /// <summary>
        /// In the pipelines this stream counts only as set or null; a non-null stream is one of the
        /// three conditions for showing the download indicator.
        /// </summary>
        IObservable<int> _downloadProgress;
        readonly ObservableAsPropertyHelper<bool> _downloadIndicatorVisible;
        readonly ObservableAsPropertyHelper<bool> _downloadIconVisible;
        double _downloadPercentageProgress;

        readonly ObservableAsPropertyHelper<string> _loCardEnrollIcon;

        readonly ObservableAsPropertyHelper<Color> _tileColor;

        /// <summary>
        /// The pipelines are subscribed in field order, and each ToProperty initial value stands
        /// until its pipeline first emits.
        /// </summary>
        public LearningObject()
        {

            _tileColor = this
                .WhenAnyValue(x => x.ImageUrl,
                    x => x.LoType,
                    x => x.Id).Select(x =>{
                    // A tile with no Id is light gray. Otherwise the image URL, the type name and
                    // the Id go to the helper, which picks the color.
                    if (x.Item3 != null)
                        return Helper.Instance.GetTileColor(x.Item1, x.Item2.ToString(), x.Item3);
                    else
                        return Color.LightGray;
                })
                .ToProperty(this, x => x.TileColor, default(Color));            

            _index = this.WhenAnyValue(x =>x.ImageUrl,x=>x.LoType,x=>x.Id).Select(x => { 
                // Only generated backgrounds get an index. A real image URL yields -1, which makes
                // both ImageSource and EmptyTileIcon null.
                if(x.Item1 == null || x.Item1.Contains("tile_background_"))
                { 
                    if (x.Item3 != null)
                    {
                        String type = x.Item2.ToString();

                        string id = x.Item3;

                        var s = type + ":";

                        // The type prefix is stripped before parsing. For type course and Id
                        // "course:1234", s is "course:" and is found at 0, so "1234" is parsed. An
                        // Id without the prefix is parsed whole.
                        int loc = id.IndexOf(s, StringComparison.CurrentCulture);

                        // TryParse writes 0 when it fails, so an Id such as "course:abc" lands on
                        // index 0.
                        int.TryParse(loc < 0 ? id : id.Remove(loc, s.Length), out loc);

                        // Wraps the number into the twelve entries of tileImages: 1234 % 12 = 10,
                        // because 12 × 102 = 1224.
                        loc = loc % 12;

                        return loc;
                    
                    }
                }
                return -1;
            }).ToProperty(this, x => x.Index, 0);

            _imageSource = this.WhenAnyValue(x => x.Index)
                .Select(x =>
                {
                    // Reads Index rather than the emitted value. Index 10 gives "tile_background_"
                    // + tileImages[10] + ".png".
                    if (Index == -1)
                        return null;
                    else
                        return "tile_background_" + tileImages[Index] + ".png";
                })
                .ToProperty(this, x => x.ImageSource, initialValue: null);


              _emptyTileIcon = this.WhenAnyValue(x => x.Index)
                .Select(x =>
                {
                    // Icon files are numbered from 1, so Index 10 gives "LearningIcon11.png".
                    if (Index == -1)
                        return null;
                    else
                        return "LearningIcon" + (Index + 1).ToString() + ".png";
                })
                .ToProperty(this, x => x.EmptyTileIcon, initialValue: null);

            _jobAidIcon = this.WhenAnyValue(x => x.EnrolledLO)
                .Select(x =>
                {
                    // Does the user has cached state that he has already enrolled
                    if (EnrolledLO == null)
                        return "addJobAid.png";
                    else
                        return "removeJobAid.png";
                })
                .ToProperty(this, x => x.JobAidIcon, initialValue: null);



            _downloadIcon = this.WhenAnyValue(x => x.IsAvailableOffline)
                .Select(x =>
                {
                    // The icon is gray until the item is available offline, then green.
                    if (!IsAvailableOffline)
                    {

                        return "downloadGray.png";
                    }
                    else
                        return "downloadGreen.png";
                })
                .ToProperty(this, x => x.DownloadIcon, initialValue: null);

            _downloadIndicatorVisible = this.WhenAnyValue(x => x.IsAvailableOffline,
                x => x.DownloadProgress,
                x => x.DownloadPercentageProgress)
                .Select(x =>
                {
                    // The indicator shows only during a download: the item is not yet offline, a
                    // progress stream is assigned, and the percentage is nonzero. Once
                    // IsAvailableOffline becomes true it hides, whatever the progress.
                    if (!x.Item1 && x.Item2 != null && x.Item3 != 0)
                        return true;
                    else return false;
                })
                .ToProperty(this, x => x.DownloadIndicatorVisible, initialValue: false);

            _downloadIconVisible = this.WhenAnyValue(x => x.DownloadIndicatorVisible)
                .Select(x =>
                {

                    // The helper's offline setting is read again each time indicator visibility
                    // changes; it is not observed by itself.
                    var isVisible = Helper.Instance.getEnableOffline();

                    // The download icon and the indicator are never shown together, and the icon
                    // also needs offline use enabled.
                    return (!x && isVisible) ? true : false;

                })
                .ToProperty(this, x => x.DownloadIconVisible, initialValue: false);
           

            
            
            _isEnrolled = this.WhenAnyValue(x => x.EnrolledLO, y => y.EnrolledLO.State)
                .Select(item =>
                {
                    // Enrolled means an enrollment exists and its state is neither WAITING nor
                    // PENDING_APPROVAL. A pending request therefore counts as not enrolled, while
                    // LOCardEnrollIcon already shows the tick.
                    return (item.Item1 != null &&
                            item.Item2 != "WAITING" &&
                            item.Item2 != "PENDING_APPROVAL") ?
                        true : false;
                })
                .ToProperty(this, x => x.IsEnrolled);

            // A failed enrollment wins over everything else. After that, no enrollment shows the
            // add icon and any enrollment, in whatever state, shows the tick.
            _loCardEnrollIcon = this.WhenAnyValue(x => x.EnrolledLO, x => x.LOEnrollFailed)
                .Select(x => LOEnrollFailed ? "failed.png" : EnrolledLO == null ? "addIcon.png" : "tick.png")
                .ToProperty(this, x => x.LOCardEnrollIcon);

            // Total time is recomputed whenever the enrollment instance, the instance list, the
            // sub-items or the type changes.
            this.WhenAnyValue(e => e.EnrolledLO.EnrolledLOInstance, e => e.LearningObjInstance, e => e.SubLOs, e => e.LoType).Subscribe(x =>
            {
                // For any type other than course, time is the sum of the sub-items' times, with
                // null sub-items skipped. A program of two courses timed 30 and 45 gets 75, and no
                // sub-items gives 0.
                if (LoType != LearningObjectType.course)
                {
                    LOTime = SubLOs?.Sum(p => p?.LOTime) ?? 0;
                }
                else
                {
                    // For a course, the instance chosen in the enrollment wins, then the first
                    // listed instance, then 0.
                    LOTime = EnrolledLO?.EnrolledLOInstance?.InstanceTime ??
                              LearningObjInstance?.FirstOrDefault()?.InstanceTime ?? 0;
                }
            });
            // The job aid image follows the first resource of the first instance; any missing link
            // in that chain yields null (an empty list ends the chain with an error: no image).
            this.WhenAnyValue(e => e.LearningObjInstance[0].LOResources[0].ModuleImage).Subscribe(x =>
            {
                this.JobAidImage = this.LearningObjInstance?[0]?.LOResources?[0]?.ModuleImage;
            }, error => this.JobAidImage = null);
        }

        [DataMember]
        public string Name
        {
            get { return _name; }
            // The name is stored trimmed, so " Intro " becomes "Intro" before the change check.
            set { this.RaiseAndSetIfChanged(ref _name, value.Trim()); }
        }

        [DataMember]
        public string Description
        {
            get { return _description; }
            set { this.RaiseAndSetIfChanged(ref _description, value); }
        }

        [DataMember]
        public LearningObjectType LoType
        {
            get { return _loType; }
            set
            {
                this.RaiseAndSetIfChanged(ref _loType, value);
            }
        }

        [DataMember]
        public string EffectiveModifiedDate
        {
            get { return _effectiveModifiedDate; }
            set { this.RaiseAndSetIfChanged(ref _effectiveModifiedDate, value); }
        }

        [DataMember]
        public string DatePublished
        {
            get { return _datePublished; }
            set { this.RaiseAndSetIfChanged(ref _datePublished, value); }
        }

        [DataMember]
        public double Duration
        {
            get { return _duration; }
            set { this.RaiseAndSetIfChanged(ref _duration, value); }
        }

        [DataMember]
        public bool IsSubLoOrderEnforced
        {
            get { return _isSubLoOrderEnforced; }
            set { this.RaiseAndSetIfChanged(ref _isSubLoOrderEnforced, value); }
        }

        [DataMember]
        public bool IsPrerequisiteEnforced
        {
            get { return _isPrerequisiteEnforced; }
            set { this.RaiseAndSetIfChanged(ref _isPrerequisiteEnforced, value); }
        }

        [DataMember]
        public bool ModuleResetEnabled
        {
            get { return _moduleResetEnabled; }
            set { this.RaiseAndSetIfChanged(ref _moduleResetEnabled, value); }
        }

        [DataMember]
        public bool IsFromVendor
        {
            get { return _isFromVendor; }
            set { this.RaiseAndSetIfChanged(ref _isFromVendor, value); }
        }

        [DataMember]
        public bool IsMqaEnabled
        {
            get { return _isMqaEnabled; }
            set { this.RaiseAndSetIfChanged(ref _isMqaEnabled, value); }
        }

        [DataMember]
        public double EffectivenessIndex
        {
            get { return _effectivenessIndex; }
            set { this.RaiseAndSetIfChanged(ref _effectivenessIndex, value); }
        }


        [DataMember]
        public string ImageUrl
        {
            get
            {
                // There is a bug in the API where ImageUrl was returned as blank. In that case, we don't want the tiles to be blank.
                if (_imageUrl == null)
                    return "tile_background_" + tileImages[getRandomNumber()] + ".png";
                // A URL that contains none of ".jpg", ".png" or ".jpeg" also falls back. Each read
                // draws a fresh index, so repeated reads of a fallback can name different
                // backgrounds.
                if (!_imageUrl.Contains(".jpg") && !_imageUrl.Contains(".png") && !_imageUrl.Contains(".jpeg"))
                    return "tile_background_" + tileImages[getRandomNumber()] + ".png";
                return _imageUrl;
            }
            set { this.RaiseAndSetIfChanged(ref _imageUrl, value); }
        }

        [DataMember]
        public string BannerUrl
        {
            get
            {
                // A missing or non-image banner falls back to a tile background.
                if (_bannerUrl == null)
                    return "tile_background_" + tileImages[getRandomNumber()] + ".png";
                // The banner follows the same extension rule as ImageUrl. A URL ending in ".gif",
                // for example, is replaced by a random tile background.
                if (!_bannerUrl.Contains(".jpg") && !_bannerUrl.Contains(".png") && !_bannerUrl.Contains(".jpeg"))
                    return "tile_background_" + tileImages[getRandomNumber()] + ".png";
                return _bannerUrl;
            }
            set { this.RaiseAndSetIfChanged(ref _bannerUrl, value); }
        }

        [DataMember]
        public string Overview
        {
            get { return _overview; }
            set { this.RaiseAndSetIfChanged(ref _overview, value); }
        }

        [DataMember]
        public bool IsExternal
        {
            get { return _isExternal; }
            set { this.RaiseAndSetIfChanged(ref _isExternal, value); }
        }

        [DataMember]
        public bool IsEnhancedLP
        {
            get
            {
                return _isEnhancedLP;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _isEnhancedLP, value);
            }
        }
        [DataMember]
        public IList<string> AuthorNames
        {
            get { return _authorNames; }
            set { this.RaiseAndSetIfChanged(ref _authorNames, value); }
        }

        [DataMember]
        public double LOTime
        {
            get { return _loTime; }
            set { this.RaiseAndSetIfChanged(ref _loTime, value); }
        }

        [JsonIgnore]
        public bool ActivityIndicatorVisible
        {
            get { return _activityIndicatorVisible; }
            set { this.RaiseAndSetIfChanged(ref _activityIndicatorVisible, value); }
        }


        [JsonIgnore]
        public bool LOEnrollFailed
        {
            get { return _loEnrollFailed; }
            set { this.RaiseAndSetIfChanged(ref _loEnrollFailed, value); }
        }

        [JsonIgnore]
        public string JobAidIcon => _jobAidIcon.Value;

        [JsonIgnore]
        public string ImageSource => _imageSource.Value;

        [JsonIgnore]
        public int Index => _index.Value;

        [JsonIgnore]
        public string EmptyTileIcon => _emptyTileIcon.Value;

        [JsonIgnore]
        public string DownloadIcon => _downloadIcon.Value;
        public long LOSize
        {
            get
            {
                return _lOSize;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _lOSize, value);
            }
        }
        public string JobAidImage
        {
            get
            {
                return _jobAidImage;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _jobAidImage, value);
            }
        }
        [DataMember]
        public bool IsAvailableOffline
        {
            get
            {
                return _isAvailableOffline;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _isAvailableOffline, value);
            }
        }

        [DataMember]
        public bool EnableOffline
        {
            get
            {
                return _enableOffline;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _enableOffline, value);
            }

        }
        [DataMember]
        public bool DownloadVisible
        {
            get
            {
                // Computed on every read and raises no change notification of its own. IsEnrolled
                // is tested before State, and it is true only when an enrollment was present, so
                // EnrolledLO is non-null by the time State is read.
                return (EnableOffline && IsEnrolled && EnrolledLO.State != "WAITING" && !IsAvailableOffline);
            }


        }
        [DataMember]
        public bool JobAidDownloadVisible
        {
            get
            {
                // The job aid download control depends on the offline setting and hides while a
                // download indicator is showing.
                return (!DownloadIndicatorVisible && EnableOffline);
            }


        }
        public IObservable<int> DownloadProgress
        {
            get
            {
                return _downloadProgress;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _downloadProgress, value);
            }

        }
        public bool DownloadIndicatorVisible
        {
            get
            {
                return _downloadIndicatorVisible.Value;
            }

        }
        public bool DownloadIconVisible
        {
            get
            {
                return _downloadIconVisible.Value;
            }
        }
        public double DownloadPercentageProgress
        {
            get
            {
                // Together with a progress stream and an item not yet offline, any nonzero value
                // shows the indicator; 0 hides it.
                return _downloadPercentageProgress;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _downloadPercentageProgress, value);
            }
        }

        [JsonIgnore]
        public string LOCardEnrollIcon => _loCardEnrollIcon.Value;

        [JsonIgnore]
        public Color TileColor => _tileColor.Value;

        public string DueDate
        {
            get
            {
                // Uses the instance chosen in the enrollment if there is one, otherwise the first
                // listed instance.
                var instance = EnrolledLO?.EnrolledLOInstance ?? LearningObjInstance?.FirstOrDefault();
                // With no deadline on the chosen instance, the result is an empty string, not
                // null.
                if (instance?.CompletionDeadline == null) return string.Empty;
                // The LO has an allowed deadline and the user has enrolled
                if (EnrolledLO != null)
                {
                    // The pattern matches every "d" along with the digits before it, so a deadline
                    // is treated as relative only when it contains exactly one "d", as in "10d".
                    if (Regex.Matches(instance?.CompletionDeadline, "[0-9]*d").Count == 1)
                    {
                        var days = 0.0;
                        Regex rx = new Regex(@"([0-9]*)(d)");
                        // For "10d", group 1 is "10" and the due date is the enrollment date plus
                        // 10 days. A bare "d" fails to parse, days stays 0, and the enrollment
                        // date itself is returned.
                        double.TryParse(rx.Match(instance?.CompletionDeadline).Groups[1].Value, out days);
                        var dueDate = EnrolledLO.DateEnrolled.AddDays(days);
                        // Formatting uses the invariant culture so the month-first layout does not
                        // change with device locale.
                        return dueDate.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

                    }

                }

                // A deadline without an enrollment, or one not in the "<n>d" form, is returned as
                // the raw text.
                return instance?.CompletionDeadline;
            }
        }

        [DataMember]
        [JsApiRel("skills")]
        public ReactiveList<LearningObjectSkill> LearningObjSkills
        {
            get { return _learningObjSkills; }
            set { this.RaiseAndSetIfChanged(ref _learningObjSkills, value); }
        }

        [DataMember]
        [JsApiRel("instances")]
        public ReactiveList<LearningObjectInstance> LearningObjInstance
        {
            get { return _learningObjInstance; }
            set { this.RaiseAndSetIfChanged(ref _learningObjInstance, value); }
        }

        [DataMember]
        [JsApiRel("enrollment")]
        public LearningObjectInstanceEnrollment EnrolledLO
        {
            get { return _enrolledLO; }
            set
            {
                this.RaiseAndSetIfChanged(ref _enrolledLO, value);
                // ModuleResetEnabled is copied when the enrollment is assigned; a later change to
                // ModuleResetEnabled is not passed on to the enrollment.
                if (value != null) value.ResetEnabled = ModuleResetEnabled;
                // Changes inside the enrollment are relayed as a change of EnrolledLO, tagged with
                // the inner property name, so bindings on this item refresh. Each assignment
                // replaces the previous subscription with one to the new value.
                _enrolledLOSubscription?.Dispose();
                // If the enrollment reports "State", bindings on EnrolledLO refresh and
                // PropChanged here becomes "EnrolledLO:State".
                _enrolledLOSubscription = value?.WhenAnyValue(e => e.PropChanged).Subscribe(e =>
                {
                    this.RaisePropertyChanged("EnrolledLO");
                    PropChanged = $@"EnrolledLO:{e}";
                });
            }
        }
        IDisposable _enrolledLOSubscription;
        readonly ObservableAsPropertyHelper<bool> _isEnrolled;

        public bool IsEnrolled
        {
            get { return _isEnrolled.Value; }
        }

        [DataMember]
        [JsApiRel("subLOs")]
        public ReactiveList<LearningObject> SubLOs
        {
            get { return _subLOs; }
            set { this.RaiseAndSetIfChanged(ref _subLOs, value); }
        }

        [DataMember]
        [JsApiRel("supplementaryLOs")]
        public ReactiveList<LearningObject> SupplementaryLOs
        {
            get { return _supplementaryLOs; }
            set { this.RaiseAndSetIfChanged(ref _supplementaryLOs, value); }
        }

        [DataMember]
        [JsApiRel("supplementaryResources")]
        public ReactiveList<ModuleResources> SupplementaryResources
        {
            get { return _supplementaryResources; }
            set { this.RaiseAndSetIfChanged(ref _supplementaryResources, value); }
        }

        [DataMember]
        [JsApiRel("prerequisiteLOs")]
        public ReactiveList<LearningObject> PreReqLOs
        {
            get { return _preReqLOs; }
            set { this.RaiseAndSetIfChanged(ref _preReqLOs, value); }
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so the result is 0 to 11 and every value is a
        /// valid tileImages index.
        /// </summary>
        private int getRandomNumber()
        {
            Random random = new Random();
            return random.Next(0, 12);
        }
        ReactiveList<LearningObjectInstance> _learningObjInstance;

        ReactiveList<LearningObjectSkill> _learningObjSkills;
        LearningObjectInstanceEnrollment _enrolledLO;
        ReactiveList<LearningObject> _subLOs;
        ReactiveList<LearningObject> _supplementaryLOs;
        ReactiveList<ModuleResources> _supplementaryResources;
        ReactiveList<LearningObject> _preReqLOs;
        string _lotype;

        /// <summary>
        /// Write-only. It stores text in _lotype and leaves LoType unchanged, unlike loType below.
        /// </summary>
        public string LOType
        {
            set
            {
                this.RaiseAndSetIfChanged(ref _lotype, value);
            }
        }

        /// <summary>
        /// The home's names for Id, Name and LoType (loType also takes the server's "loType" text),
        /// and what a card adds: preview permission, target, content source, mandatory flag and
        /// list; learningObject is the item itself.
        /// </summary>
        public string id => Id;
        public string title => Name;
        /// <summary>
        /// Parsing ignores case, so "Course" sets LoType to course. A name that matches no enum
        /// member makes Enum.Parse throw ArgumentException.
        /// </summary>
        [DataMember]
        public string loType { get => LoType.ToString(); set => LoType = (LearningObjectType)Enum.Parse(typeof(LearningObjectType), value, true); }
        public string previewPermission { get; set; }
        public string targetId { get; set; }
        [JsonIgnore]
        public Content_Source contentSource { get; set; }
        public bool IsMandatory { get; set; }
        public string listType { get; set; }
        [JsonIgnore]
        public LearningObject learningObject => this;
    }
}
