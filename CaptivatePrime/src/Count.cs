/*
 * Carries counts of learning items for one entity type as four string lists (due, overdue, safe
 * and completed), plus the entity type they describe. Each property raises change notifications
 * through ReactiveUI.
 */
using System.Runtime.Serialization;
using ReactiveUI;
using CaptivatePrime.Services.Api;
namespace CaptivatePrime
{
    public class Count : CaptivatePrime.Model.PrimeJsonApiResponseBase
    {
        #region Fields:
        private string _entityType;
        /// <summary>
        /// The lists start as null and the getters never create them, so callers must check for
        /// null before reading a list's Count or iterating it.
        /// </summary>
        private ReactiveList<string> _due;
        private ReactiveList<string> _overdue;
        private ReactiveList<string> _safe;
        private ReactiveList<string> _completed;
        #endregion
        #region Properties:
		[DataMember]		
		public string EntityType {
			get { return this._entityType; }
            set { this.RaiseAndSetIfChanged(ref this._entityType, value); }
		}
        [DataMember]
        public ReactiveList<string> Due
        {
            get { return this._due; }
            set { this.RaiseAndSetIfChanged(ref this._due, value); }
        }
        [DataMember]
        public ReactiveList<string> Overdue
        {
            get { return this._overdue; }
            set { this.RaiseAndSetIfChanged(ref this._overdue, value); }
        }
        [DataMember]
        public ReactiveList<string> Safe
        {
            get { return this._safe; }
            set { this.RaiseAndSetIfChanged(ref this._safe, value); }
        }
        [DataMember]
        public ReactiveList<string> Completed
        {
            get { return this._completed; }
            set { this.RaiseAndSetIfChanged(ref this._completed, value); }
        }

        #endregion
    }
}
