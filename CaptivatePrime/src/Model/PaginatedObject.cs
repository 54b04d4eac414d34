/*
 * Wraps one page of results of type T together with the link to the next page. The Next setter
 * strips the server host prefix, so GetNextData can pass what is left straight to the paginated
 * API call. GetNextData resolves the API service from the Splat locator and sends Next with the
 * current auth header and the shared cancellation token. Any failure comes back as null instead of
 * an exception.
 */
using System;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using ReactiveUI;
using Splat;

namespace CaptivatePrime.Model
{
    public class PaginatedObject<T> where T : PrimeJsonApiResponseBase
    {

        /// <summary>
        /// Static fields are set once per closed generic type, from the host name, when that type
        /// is first used.
        /// </summary>
        static string serverName = Paths.getBLServerHostName() + "/";
        static int serverNameLength = serverName.Length;
        [DataMember]
        public ReactiveList<T> Data { get; set; }

        private string _next;

        [DataMember]
        public string Next
        {
            get => _next;
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // Only the first match is removed, and the comparison is culture-sensitive.
                    // For example, if serverName were "h/", then "h/a/b?p=2" becomes "a/b?p=2". A
                    // value that does not contain it is kept whole.
                    int first_index = value.IndexOf(serverName, System.StringComparison.CurrentCulture);
                    if (first_index != -1)
                    {
                        _next = value.Remove(first_index, serverNameLength);
                    }
                    else
                    {
                        _next = value;
                    }
                }
                else
                {
                    _next = value;
                }
            }
        }

        public async Task<HttpResponseMessage> GetNextData(string key)
        {
            IPrimeApiService<IAuthPrimeApi> primeService = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
            var jsonConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();
            try
            {
                var resp = await primeService.UserInitiated.GetPaginatedData(Next, Authorize.Instance.getAuthForHeader(false), Helper.Instance.TokenSource.Token);
                return resp;
            }
            catch (Exception)
            {
                // Callers must check for null, because cancellation, network and auth failures all
                // end here.
                return null;
            }
        }

        /// <summary>
        /// The home's names: items is Data; pageInfo and includedData are filled by the loads that
        /// describe the page.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public ReactiveList<T> items => Data;
        public PageInfo pageInfo { get; set; }
        public IncludedData includedData { get; set; }
    }
}
