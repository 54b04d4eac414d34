/*
 * Holds nine on/off switches, one per dashboard widget, in a model derived from
 * PrimeJsonApiResponseBase. Each flag is a bool kept in a private field and exposed through a
 * property whose setter calls ReactiveUI's RaiseAndSetIfChanged, so a bound view hears about a
 * flag only when its value actually flips. The flags share no state, and they can be set in any
 * order.
 */
using ReactiveUI;
using CaptivatePrime.Services.Api;
namespace CaptivatePrime
{
    public class AdminWidgetSettings : Model.PrimeJsonApiResponseBase
    {
        #region Fields
        /// <summary>
        /// All nine fields start as false, so a widget counts as off until something sets its flag
        /// to true. For example, a fresh instance reports HasCalendar as false.
        /// </summary>
        private bool _hasAdminReco;
        private bool _hasPeerReco;
        private bool _hasSkillReco;
        private bool _hasMyLearning;
        private bool _hasMastHead;
        private bool _hasCalendar;
        private bool _hasLeaderBoard;
        private bool _hasSocial;
        private bool _hasBrowseCatalog;

        #endregion

        #region Properties

        /// <summary>
        /// RaiseAndSetIfChanged compares the new value with the field first, so setting
        /// HasAdminReco to true twice raises one PropertyChanged, not two. The base type must
        /// support this ReactiveUI extension for these setters to compile.
        /// </summary>
        public bool HasAdminReco
        {
            get
            {
                return this._hasAdminReco;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _hasAdminReco, value);
            }
        }

        public bool HasPeerReco
        {
            get
            {
                return this._hasPeerReco;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this._hasPeerReco, value);
            }
        }

        public bool HasSkillReco
        {
            get
            {
                return this._hasSkillReco;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this._hasSkillReco, value);
            }
        }

        public bool HasMyLearning
        {
            get
            {
                return this._hasMyLearning;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this._hasMyLearning, value);
            }
        }

        public bool HasMastHead
        {
            get
            {
                return this._hasMastHead;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this._hasMastHead, value);
            }
        }

        public bool HasCalendar
        {
            get
            {
                return this._hasCalendar;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this._hasCalendar, value);
            }
        }

        public bool HasLeaderBoard
        {
            get
            {
                return this._hasLeaderBoard;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this._hasLeaderBoard, value);
            }
        }

        public bool HasSocial
        {
            get
            {
                return this._hasSocial;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this._hasSocial, value);
            }
        }

        /// <summary>
        /// This is the last flag; a new widget switch would need its own field and a property of
        /// this same shape.
        /// </summary>
        public bool HasBrowseCatalog
        {
            get
            {
                return this._hasBrowseCatalog;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this._hasBrowseCatalog, value);
            }
        }

        #endregion

        /// <summary>
        /// Cards a recommendation strip loads at first (skills, popular, for you) and on each "more".
        /// </summary>
        public int SkillsItem { get; set; } = 10;
        public int PopularItem { get; set; } = 10;
        public int ForYouItem { get; set; } = 10;
        public int MoreInterestsItem { get; set; } = 10;
        public int MorePopularItem { get; set; } = 10;
        public int MoreForYouItem { get; set; } = 10;
    }
}
