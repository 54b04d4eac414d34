/*
 * A skill level with a name and a level string, linked through the "skill" relationship to one
 * Skill. The property is called Skills but holds a single object.
 */
using System.Runtime.Serialization;
using ReactiveUI;
using CaptivatePrime.Services.Api;

namespace CaptivatePrime.Model
{
	public class SkillLevel : PrimeJsonApiResponseBase
	{
		private string _name;

		[DataMember]
		public string Name
		{
			get => _name;
			set => this.RaiseAndSetIfChanged(ref _name, value);
		}

		private string _level;

		[DataMember]
		public string Level
		{
			get => _level;
			set => this.RaiseAndSetIfChanged(ref _level, value);
		}

        private Skill _skills;

        [DataMember]
        [JsApiRel("skill")]
        public Skill Skills
        {
            get => _skills;
            set => this.RaiseAndSetIfChanged(ref _skills, value);
        }
    }
}
