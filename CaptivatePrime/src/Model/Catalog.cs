/*
 * Models a catalogue from the JSON API and derives a tile colour for display from its image, name
 * and id. The constructor wires TileColor to recompute whenever ImageUrl, Name or Id changes. A
 * second set of lower-case properties serves card display: some forward to the main properties and
 * the rest are stored on their own.
 */
using System.Reactive.Linq;
using System.Runtime.Serialization;
using CaptivatePrime.Utils;
using Newtonsoft.Json;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime.Model
{
    public class Catalog : PrimeJsonApiResponseBase
    {
        private string _name;
        private bool _status;
        private bool _isInternallySearchable;
        private bool _isListable;
        private string _imageUrl;
        private readonly ObservableAsPropertyHelper<Color> _tileColor;

        public Catalog()
        {
            // No id gives light gray. Otherwise a null Name is passed on as an empty string,
            // so Name and Id may be set in any order.
            _tileColor = this.WhenAnyValue(x => x.ImageUrl, x => x.Name, x => x.Id)
                .Select(x => x.Item3 == null ? Color.LightGray : Helper.Instance.GetRandomTileColor(x.Item1, x.Item2 ?? string.Empty, x.Item3)).ToProperty(this, x => x.TileColor);
        }
        [DataMember]
        [JsonProperty("name")]
        public string Name
        {
            get { return _name; }
            set { this.RaiseAndSetIfChanged(ref _name, value, nameof(Name)); }
        }
        [DataMember]
        public bool Status
        {
            get { return _status; }
            set { this.RaiseAndSetIfChanged(ref _status, value, nameof(Status)); }
        }
        [DataMember]
        public bool IsInternallySearchable
        {
            get { return _isInternallySearchable; }
            set { this.RaiseAndSetIfChanged(ref _isInternallySearchable, value, nameof(IsInternallySearchable)); }
        }
        [DataMember]
        public bool IsListable
        {
            get { return _isListable; }
            set { this.RaiseAndSetIfChanged(ref _isListable, value, nameof(IsListable)); }
        }
        [DataMember]
        public string ImageUrl
        {
            get { return _imageUrl; }
            set { this.RaiseAndSetIfChanged(ref _imageUrl, value, nameof(ImageUrl)); }
        }

        /// <summary>
        /// Excluded from JSON; its value comes only from the pipeline built in the constructor.
        /// </summary>
        [JsonIgnore]
        public Color TileColor => _tileColor.Value;

        /// <summary>
        /// Names the immersive home's catalogue cards use; image, name and id are the properties
        /// above under other names.
        /// </summary>
        public string image { get => ImageUrl; set => ImageUrl = value; }
        public string name { get => Name; set => Name = value; }
        public string id { get => Id; set => Id = value; }
        /// <summary>
        /// This and the lower-case properties below are plain auto-properties: they raise no change
        /// notices and none of them feed TileColor. itemCount and openCount are strings, not
        /// numbers.
        /// </summary>
        public string categoryName { get; set; }
        public string itemCount { get; set; }
        public string description { get; set; }
        public string openCount { get; set; }
        public string heading { get; set; }
        public string previewPermission { get; set; }
        public bool isChannel { get; set; }
        public bool isMandatory { get; set; }
        public LearningObjectType LoType { get; set; }
    }
}
