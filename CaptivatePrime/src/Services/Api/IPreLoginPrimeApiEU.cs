/*
 * Declares the same three pre-login routes and signatures as IPreLoginPrimeApi. It is kept as a
 * separate Refit interface type, so each can have its own client.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Refit;

namespace CaptivatePrime.Services.Api
{
	public interface IPreLoginPrimeApiEU: IPrimeJsonApiBase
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
