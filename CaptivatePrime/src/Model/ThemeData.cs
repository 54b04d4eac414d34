/*
 * Carries the theme's brand color as a string from the API, notifying bindings when it changes.
 */
using System.Runtime.Serialization;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class ThemeData : PrimeJsonApiResponseBase
    {
        string _brandColor;

        [DataMember]
        public string BrandColor
        {
            get { return _brandColor; }
            set
            {
                this.RaiseAndSetIfChanged(ref _brandColor, value);
            }
        }
        
    }
}
