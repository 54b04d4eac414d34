/*
 * Links a learning object to a skill level through the "skillLevel" relationship, and raises
 * change notifications when it is assigned.
 */
using System.Runtime.Serialization;
using ReactiveUI;
using CaptivatePrime.Services.Api;

namespace CaptivatePrime.Model
{
	public class LearningObjectSkill : PrimeJsonApiResponseBase
    {
        private SkillLevel _skillLevel;

        [DataMember]
        [JsApiRel("skillLevel")]
        public SkillLevel skillLevel
        {
            get => _skillLevel;
            set => this.RaiseAndSetIfChanged(ref _skillLevel, value);
        }
    }
}
