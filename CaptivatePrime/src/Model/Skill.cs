/*
 * A skill with a single Name property that raises change notifications when set.
 */
using System.Runtime.Serialization;
using ReactiveUI;
using CaptivatePrime.Services.Api;

namespace CaptivatePrime.Model
{
	public class Skill : PrimeJsonApiResponseBase
	{
		private string _name;

		[DataMember]
		public string Name
		{
			get => _name;
			set => this.RaiseAndSetIfChanged(ref _name, value);
		}
	}
}
