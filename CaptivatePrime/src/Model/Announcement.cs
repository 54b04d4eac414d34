/*
 * Models an announcement from the JSON API and derives display values from its ContentType. The
 * values "IMAGE", "VIDEO" and "AUDIO" decide which media area is visible, which icon is shown and
 * whether the thumbnail is swapped for a bundled audio image. Matching is case-sensitive, and any
 * other value falls back to the plain announcement look. Stored properties notify only on real
 * changes, while the derived ones are computed on each read and raise no notice of their own when
 * ContentType changes.
 */
using System.Runtime.Serialization;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class Announcement : PrimeJsonApiResponseBase
    {
        private string _description;
        private string _expiryDate;
        private string _sentDate;
        private bool _sticky;
        private string _contentType;
        private string _contentId;
        private string _contentUrl;
        private string _videoUrl;
        private string _thumbnailUrl;
        private bool _isImageVisible;
        private bool _isVideoVisible;
        private string _icon;
        private string _loId;
        private string _loName;
        private bool _isLoLinkVisible;
        private bool _isSwipeNotEligible;
        [DataMember]
        public string Description
        {
            get { return _description; }
            set
            {
                this.RaiseAndSetIfChanged(ref _description, value, nameof(Description));
            }
        }
        [DataMember]
        public string ExpiryDate
        {
            get { return _expiryDate; }
            set
            {
                this.RaiseAndSetIfChanged(ref _expiryDate, value, nameof(ExpiryDate));
            }
        }
        [DataMember]
        public string SentDate
        {
            get { return _sentDate; }
            set
            {
                this.RaiseAndSetIfChanged(ref _sentDate, value, nameof(SentDate));
            }
        }
        [DataMember]
        public bool Sticky
        {
            get { return _sticky; }
            set
            {
                this.RaiseAndSetIfChanged(ref _sticky, value, nameof(Sticky));
            }
        }
        [DataMember]
        public string ContentType
        {
            get { return _contentType; }
            set
            {
                this.RaiseAndSetIfChanged(ref _contentType, value, nameof(ContentType));
            }
        }
        [DataMember]
        public string ContentId
        {
            get { return _contentId; }
            set
            {
                this.RaiseAndSetIfChanged(ref _contentId, value, nameof(ContentId));
            }
        }
        [DataMember]
        public string ContentUrl
        {
            get { return _contentUrl; }
            set
            {
                this.RaiseAndSetIfChanged(ref _contentUrl, value, nameof(ContentUrl));
            }
        }
        [DataMember]
        public string VideoUrl
        {
            get { return _videoUrl; }
            set
            {
                this.RaiseAndSetIfChanged(ref _videoUrl, value, nameof(VideoUrl));
            }
        }
        [DataMember]
        public string ThumbnailUrl
        {
            get
            {
                // For AUDIO the getter ignores the stored value and returns audio_image.png. The
                // setter still stores what it is given, so that value shows again if ContentType
                // moves away from AUDIO.
                if (ContentType == "AUDIO")
                {
                    return "audio_image.png";
                }
                return _thumbnailUrl;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _thumbnailUrl, value, nameof(ThumbnailUrl));
            }
        }
        
        [DataMember]
        public bool IsImageVisible => ContentType != null && ContentType == "IMAGE";

        /// <summary>
        /// AUDIO counts here too, so audio items are shown through the video visibility flag.
        /// </summary>
        [DataMember]
        public bool IsVideoVisible => ContentType != null && ((ContentType == "VIDEO")|| (ContentType == "AUDIO"));

        /// <summary>
        /// Maps VIDEO to video_item.png, IMAGE to image_item.png and AUDIO to audio_icon.png. Null
        /// or any other value, such as "video" in lower case, gets announcement_gray.png.
        /// </summary>
        [DataMember]
        public string Icon => ContentType != null && ContentType == "VIDEO" ? "video_item.png" : ContentType != null && ContentType == "IMAGE" ? "image_item.png": ContentType != null && ContentType == "AUDIO" ? "audio_icon.png"  : "announcement_gray.png";
        
        [DataMember]
        public string LoId
        {
            get { return _loId; }
            set
            {
                this.RaiseAndSetIfChanged(ref _loId, value, nameof(LoId));
            }
        }
        [DataMember]
        public string LoName
        {
            get
            {
                // Names over 40 characters are cut to the first 37 plus "...", giving exactly 40.
                // A 45-character name returns 37 + 3 = 40 characters, a name of exactly 40 comes
                // back whole, and null passes through.
                if (_loName?.Length > 40)
                {
                    return _loName.Substring(0, 37) + "...";
                }
                return _loName;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _loName, value, nameof(LoName));
            }
        }

        [DataMember]
        public bool IsLoLinkVisible => _loId != null && _loName != null;

        [DataMember]
        public bool IsSwipeNotEligible
        {
            get { return _isSwipeNotEligible; }
            set
            {
                this.RaiseAndSetIfChanged(ref _isSwipeNotEligible, value, nameof(IsSwipeNotEligible));
            }
        }

        /// <summary>
        /// The description as an HTML page, made by the home when first shown.
        /// </summary>
        public string HtmlDescription { get; set; }
    }
}
