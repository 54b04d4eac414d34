/*
 * Records a skill level a user achieved and the date it was achieved, with change notification
 * through ReactiveUI.
 */
using System.Runtime.Serialization;
using ReactiveUI;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Model;

namespace CaptivatePrime
{
    public class UserSkill : CaptivatePrime.Model.PrimeJsonApiResponseBase
    {
        #region Fields
        /// <summary>
        /// The achievement date stays a string exactly as assigned; nothing here parses or
        /// validates it.
        /// </summary>
        private string _dateAchieved;
		private SkillLevel _skillLevel;
        #endregion

        #region Properties

        [DataMember]
        public string DateAchieved
        {
            get { return _dateAchieved; }
            set { this.RaiseAndSetIfChanged(ref this._dateAchieved, value); }
        }

        
        /// <summary>
        /// The property is named SkillLevelObj, while JsApiRel names the relationship skillLevel.
        /// </summary>
        [DataMember]
		[JsApiRel("skillLevel")]
		public SkillLevel SkillLevelObj
        {
            get { return _skillLevel; }
            set { this.RaiseAndSetIfChanged(ref this._skillLevel, value); }
        }


        #endregion
    }
}
