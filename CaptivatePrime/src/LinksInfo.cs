/*
 * Holds one related link as three strings: the link itself, its display name and its source. Each
 * raises PropertyChanged through ReactiveUI when changed.
 */
using System;
using ReactiveUI;
using CaptivatePrime.Services.Api;

namespace CaptivatePrime
{
    public class LinksInfo : CaptivatePrime.Model.PrimeJsonApiResponseBase
    {
        #region Fields
        private string _link;
        private string _name;
        private string _source;
        
        #endregion

        #region Properties

        /// <summary>
        /// Unlike the other response models here, these properties carry no DataMember attributes,
        /// and no value is checked or parsed; Link is stored exactly as assigned.
        /// </summary>
        public String Link
        {
            get
            {
                return this._link;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this._link, value);
            }
        }

        public String Name
        {
            get
            {
                return this._name;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this._name, value);
            }
        }
        public String Source
        {
            get
            {
                return this._source;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this._source, value);
            }
        }
        #endregion
    }
}
