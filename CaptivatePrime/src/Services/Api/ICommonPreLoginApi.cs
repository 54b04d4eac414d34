/*
 * Refit lookup of a user's accounts by email before login. The query limits results to active,
 * non-social accounts, and the raw response is returned.
 */
using System.Net.Http;
using System.Threading.Tasks;

using Refit;

using Xamarin.Forms;

using CaptivatePrime.Model;

namespace CaptivatePrime.Services.Api
{
    public interface ICommonPreLoginApi : IPrimeJsonApiBase
    {
        [Get("/login-app/accounts?email={email}&onlyActive=true&socialEnabledAccounts=false")]
        Task<HttpResponseMessage> FindAccounts(string email)
		;
	}
}
