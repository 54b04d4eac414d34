/*
 * Turns HTTP responses from the Refit API interfaces into models that derive from
 * PrimeJsonApiResponseBase. The result can be a single object, a ReactiveList, a PaginatedObject,
 * or a list paired with a JToken. The list and paginated converters take a CancellationTokenSource
 * and a cancel flag that defaults to true. Callers that want no typed model can pull out the body
 * as a string or a JToken instead.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using ReactiveUI;

using Xamarin.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CaptivatePrime.Model;


namespace CaptivatePrime.Services.Api
{
    public interface IJsonApiConverter
	{
		Task<string> getResponse(HttpResponseMessage resp);
		/// <summary>
		/// The key is optional and defaults to null, unlike the list converters, where it is
		/// required.
		/// </summary>
		Task<V> Convert<V>(HttpResponseMessage hm, string key = null) where V : PrimeJsonApiResponseBase;

		/// <summary>
		/// Takes JSON that is already a string, not an HttpResponseMessage.
		/// </summary>
		Task<V> ConvertNotification<V>(string json) where V : PrimeJsonApiResponseBase;

		Task<ReactiveList<V>> ConvertList<V>(HttpResponseMessage hm,
		                                                    string key,
		                                                    CancellationTokenSource tokenSource,
		                                                    bool cancel = true) where V : PrimeJsonApiResponseBase;

		Task<PaginatedObject<V>> ConvertPaginatedObject<V>(HttpResponseMessage hm,
		                                                   string key,
		                                                   CancellationTokenSource tokenSource,
		                                                   bool cancel = true) where V : PrimeJsonApiResponseBase;

		/// <summary>
		/// Returns the converted list together with a raw JToken in one Tuple.
		/// </summary>
		Task<Tuple<ReactiveList<V>, JToken>> ConvertPaginatedList<V>(HttpResponseMessage hm,
		                                                             string key,
		                                                             CancellationTokenSource tokenSource,
		                                                             bool cancel = true) where V : PrimeJsonApiResponseBase;

		Task<string> ExtractJsonAsString(HttpResponseMessage resp);

		Task<JToken> ExtractJsonContent(HttpResponseMessage resp);

		Task<PaginatedObject<V>> ConvertJsonToObject<V>(HttpResponseMessage hm) where V : PrimeJsonApiResponseBase;

	}
}
