/*
 * The base of every Refit interface of the learning server's API, so that IPrimeApiService<T> can
 * hold any of them.
 */
namespace CaptivatePrime.Services.Api
{
    public interface IPrimeJsonApiBase
    {
    }
}
