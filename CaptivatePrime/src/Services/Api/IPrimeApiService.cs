/*
 * Holds one client of type T for each request priority: speculative, user-initiated and
 * background.
 */
using Refit;

namespace CaptivatePrime.Services.Api
{
	public interface IPrimeApiService<T> where T: IPrimeJsonApiBase
	{
		T Speculative { get; }

		T UserInitiated { get; }

		T Background { get; }
	}
}
