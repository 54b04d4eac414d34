/*
 * Describes one demo entry: its content type and id, plus the addresses of its content, video and
 * thumbnail, all kept as raw strings. Every setter goes through RaiseAndSetIfChanged, so bound
 * views are notified only when a value actually changes. Nothing here validates or parses the
 * URLs.
 */
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using ReactiveUI;
namespace CaptivatePrime.Model
{
    public class DemoItem : PrimeJsonApiResponseBase
    {
        private string _contentType;
        [DataMember]
        public string ContentType
        {
            get { return _contentType; }
            set { this.RaiseAndSetIfChanged(ref _contentType, value); }
        }

        private string _contentId;
        [DataMember]
        public string ContentId
        {
            get { return _contentId; }
            set { this.RaiseAndSetIfChanged(ref _contentId, value); }
        }

        private string _contentUrl;
        [DataMember]
        public string ContentUrl
        {
            get { return _contentUrl; }
            set { this.RaiseAndSetIfChanged(ref _contentUrl, value); }
        }

        /// <summary>
        /// VideoUrl and ThumbnailUrl stay null when they are not supplied; no default is put in
        /// their place, unlike DomainInfo's Logo.
        /// </summary>
        private string _videoUrl;
        [DataMember]
        public string VideoUrl
        {
            get { return _videoUrl; }
            set { this.RaiseAndSetIfChanged(ref _videoUrl, value); }
        }

        private string _thumbnailUrl;
        [DataMember]
        public string ThumbnailUrl
        {
            get { return _thumbnailUrl; }
            set { this.RaiseAndSetIfChanged(ref _thumbnailUrl, value); }
        }
    }
}
