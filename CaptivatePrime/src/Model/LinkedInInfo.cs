/*
 * Holds one Location string with change notification. It derives directly from ReactiveObject
 * rather than from the API response base.
 */
#region

using System.Runtime.Serialization;
using ReactiveUI;

#endregion

namespace CaptivatePrime.Model
{
    public class LinkedInInfo : ReactiveObject
    {
        private string _location;

        [DataMember]
        public string Location
        {
            get => _location;
            set
            {
                this.RaiseAndSetIfChanged(ref _location, value);
            }
        }
    }
}
