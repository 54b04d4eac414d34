/*
 * Refit contract for endpoints called without a user session. Covers account lookup by email,
 * getting and revoking OAuth tokens, the player path URL and the minimum supported app version.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Refit;

namespace CaptivatePrime.Services.Api
{
    public interface INonAuthPrimeApi: IPrimeJsonApiBase
    {
        [Get("/primeapi/v2/users/{email}/accounts")]
        Task<HttpResponseMessage> FindAccounts(string email)
		;

		/// <summary>
		/// The dictionary is sent as a form-url-encoded body.
		/// </summary>
		[Post("/oauth/token")]
		Task<HttpResponseMessage> GetAuthorizationToken([Body(BodySerializationMethod.UrlEncoded)]
		                                                Dictionary<string, string> bodyParams);

		/// <summary>
		/// The dictionary is sent as the request body, and the Content-Type header is set to the
		/// JSON:API media type.
		/// </summary>
		[Post("/oauth/o/revoke?refresh_token=true&cookie=true")]
        [Headers("Content-Type: application/vnd.api+json")]
		Task<HttpResponseMessage> InvalidateToken([Body]
		                                          Dictionary<string, object> bodyParams);


		/// <summary>
		/// Returns the response body as a plain string with no model mapping.
		/// </summary>
		[Get("/app/player?s_qp_folder=true")]
		Task<string> GetPlayerPathUrl();
        
        [Get("/primeapi/v2/mobileApp/minSupportedVersion")]
        Task<string> CheckMinSupportedVersion();
	}
}
