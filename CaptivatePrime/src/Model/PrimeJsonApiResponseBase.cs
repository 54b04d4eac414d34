/*
 * The common base for the JSON API models: an id, a type string, and a PropChanged value whose
 * setting notifies subscribers such as Recommendation. Key joins the id and the parsed type.
 */
using System;
using System.Runtime.Serialization;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public abstract class PrimeJsonApiResponseBase : ReactiveObject
    {
        private string _id;
        private string _type;

        // Mainly to raise property changed event
        private string _propChanged;

        [DataMember]
        public string Id
        {
            get => _id;
            set => this.RaiseAndSetIfChanged(ref _id, value);
        }

        [DataMember]
        public string Type
        {
            get => _type;
            set => this.RaiseAndSetIfChanged(ref _type, value);
        }

        public string PropChanged
        {
            get => _propChanged;
            set => this.RaiseAndSetIfChanged(ref _propChanged, value);
        }

        public string Key
        {
            get
            {
                // Type must name a PrimeResponseType member (case-sensitive), or Enum.Parse
                // throws. For example, Id "7" with a Type that is a member named "x" gives the key
                // "7_x".
                return Id + "_" + Enum.Parse(typeof(PrimeResponseType), Type);
            }
        }


    }

}
