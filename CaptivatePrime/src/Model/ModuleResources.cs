/*
 * Holds a module resource's name and location as a change-notifying model. Each setter stores the
 * value and raises a property-change event only when the new value differs.
 */
using System.Runtime.Serialization;
using ReactiveUI;
namespace CaptivatePrime.Model
{
    public class ModuleResources : PrimeJsonApiResponseBase
    {
        private string _name;
        private string _location;

        [DataMember]
        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }
        [DataMember]
        public string Location
        {
            get => _location;
            set => this.RaiseAndSetIfChanged(ref _location, value);
        }
    }
}
