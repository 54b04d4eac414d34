/*
 * Models a learner's note on a learning resource: the note text, a marker string and the linked
 * LearningObjectResource. Each raises PropertyChanged through ReactiveUI when changed.
 */
using System.Runtime.Serialization;
using ReactiveUI;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Model;

namespace CaptivatePrime
{
    public class Notes : CaptivatePrime.Model.PrimeJsonApiResponseBase
    {
        #region Fields
        private string _text;
        private string _marker;
        private LearningObjectResource _lOResource;
        #endregion

        #region Properties
        [DataMember]
        public string Text
        {
            get { return _text; }
            set { this.RaiseAndSetIfChanged(ref this._text, value); }
        }
        [DataMember]
        public string Marker
        {
            get { return this._marker; }
            set { this.RaiseAndSetIfChanged(ref this._marker, value); }
        }

        /// <summary>
        /// JsApiRel ties this property to the relationship name loResource, which differs in casing
        /// from the property name. The resource object is stored as given.
        /// </summary>
        [DataMember]
        [JsApiRel("loResource")]
        public LearningObjectResource LOResource
        {
            get { return this._lOResource; }
            set { this.RaiseAndSetIfChanged(ref this._lOResource, value); }
        }
        #endregion
    }
}
