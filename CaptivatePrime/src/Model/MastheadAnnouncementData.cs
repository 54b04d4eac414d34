/*
 * Models a masthead announcement: an action link, type, live and expiry dates, and a list of
 * content items. Each ContentMetaData item carries content, video and thumbnail URLs with a
 * locale. It works out whether it shows as an image or as a video from its ContentType.
 * HasActionUrl, IsImageVisible and IsVideoVisible are computed on every read and raise no change
 * notifications.
 */
#region

using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using CaptivatePrime.Model;
using ReactiveUI;
using CaptivatePrime.Services.Api;

#endregion

namespace CaptivatePrime.Model
{
    public class MastheadAnnouncementData : PrimeJsonApiResponseBase
    {
        private string _actionUrl;

        [DataMember]
        public string ActionUrl
        {
            get => _actionUrl;
            set => this.RaiseAndSetIfChanged(ref _actionUrl, value);
        }

        [DataMember]
        public bool HasActionUrl
        {
            // True only when ActionUrl both parses as an absolute URI and passes the
            // well-formedness check. Null, relative or malformed values give false. It is
            // read-only, so changing ActionUrl does not notify bindings of this value.
            get
            {
                if (ActionUrl == null)
                    return false;

                var result = Uri.TryCreate(ActionUrl, UriKind.Absolute, out var uriResult) && Uri.IsWellFormedUriString(ActionUrl, UriKind.Absolute);

                return result;
            }
        }

        private string _announcementType;

        [DataMember]
        public string AnnouncementType
        {
            get => _announcementType;
            set => this.RaiseAndSetIfChanged(ref _announcementType, value);
        }

        private string _expiryDate;

        [DataMember]
        public string ExpiryDate
        {
            get => _expiryDate;
            set => this.RaiseAndSetIfChanged(ref _expiryDate, value);
        }

        private string _liveDate;

        [DataMember]
        public string LiveDate
        {
            get => _liveDate;
            set => this.RaiseAndSetIfChanged(ref _liveDate, value);
        }

        private List<ContentMetaData> _contentMetaData;

        [DataMember]
        public List<ContentMetaData> ContentMetaData
        {
            get => _contentMetaData;
            set => this.RaiseAndSetIfChanged(ref _contentMetaData, value);
        }

        /// <summary>
        /// Where "learn more" goes (the action link) and the announcement's text.
        /// </summary>
        public string targetId => ActionUrl;
        /// <summary>
        /// Newtonsoft fills this from the JSON "description" field. It is a plain auto-property, so
        /// assigning it raises no change notification.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("description")]
        public string plainTextBody { get; set; }
    }

    public class ContentMetaData : PrimeJsonApiResponseBase
    {
        private string _contentType;

        [DataMember]
        public string ContentType
        {
            get => _contentType;
            set => this.RaiseAndSetIfChanged(ref _contentType, value);
        }

        private string _contentUrl;

        [DataMember]
        public string ContentUrl
        {
            get => _contentUrl;
            set => this.RaiseAndSetIfChanged(ref _contentUrl, value);
        }

        private string _videoUrl;

        [DataMember]
        public string VideoUrl
        {
            get => _videoUrl;
            set => this.RaiseAndSetIfChanged(ref _videoUrl, value);
        }

        private string _locale;

        [DataMember]
        public string Locale
        {
            get => _locale;
            set => this.RaiseAndSetIfChanged(ref _locale, value);
        }

        private string _thumbnailUrl;

        [DataMember]
        public string ThumbnailUrl
        {
            get => _thumbnailUrl;
            set => this.RaiseAndSetIfChanged(ref _thumbnailUrl, value);
        }

        private bool _isImageVisible;

        [DataMember]
        public bool IsImageVisible
        {
            // Exact, case-sensitive match, so "image" in lowercase is not shown as an image.
            get => ContentType != null && ContentType == "IMAGE";
        }

        private bool _isVideoVisible;

        [DataMember]
        public bool IsVideoVisible
        {
            // Audio shares the video flag: both "VIDEO" and "AUDIO" give true, and any other type
            // gives false.
            get => ContentType != null && ( ContentType == "VIDEO" || ContentType == "AUDIO");
        }
    }
}
