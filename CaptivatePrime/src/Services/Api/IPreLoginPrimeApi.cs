/*
 * Refit contract for pre-login calls: account lookup by email, getting an OAuth token, and the
 * player path URL. Its routes match the same methods in INonAuthPrimeApi.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Refit;

namespace CaptivatePrime.Services.Api
{
	public interface IPreLoginPrimeApi: IPrimeJsonApiBase
	{
		[Get("/primeapi/v2/users/{email}/accounts")]
        Task<HttpResponseMessage> FindAccounts(string email);

		[Post("/oauth/token")]
		Task<HttpResponseMessage> GetAuthorizationToken([Body(BodySerializationMethod.UrlEncoded)]
		                                                Dictionary<string, string> bodyParams);

		[Get("/app/player?s_qp_folder=true")]
		Task<string> GetPlayerPathUrl();
		}
}
