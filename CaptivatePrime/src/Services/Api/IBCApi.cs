/*
 * Refit contract that fetches a video's details by video and account id. The authorization header
 * is passed in on each call.
 */
using System.Net.Http;
using System.Threading.Tasks;

using Refit;

using Xamarin.Forms;

using CaptivatePrime.Model;

namespace CaptivatePrime.Services.Api
{
    // api zone for brightcove api's
    public interface IBCApi
    {
        [Get("/playback/v1/accounts/{BCOV}/videos/{vid}")]
		Task<BCVideoModel> GetVideoInfoFromId(string vid, string BCOV, [Header("Authorization")] string authorization);

		/// <summary>
		/// Same route as above, but returns the raw response for the caller to inspect.
		/// </summary>
		[Get("/playback/v1/accounts/{BCOV}/videos/{vid}")]
		Task<HttpResponseMessage> GetVideoFromId(string vid, string BCOV, [Header("Authorization")] string authorization);

    }
}
