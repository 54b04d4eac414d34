/*
 * The entry of the offline-learning list for a learning object kept on the device, named and typed
 * as the server has it now.
 */
using System.Threading.Tasks;

using Splat;

using CaptivatePrime.Model;
using CaptivatePrime.Utils;

namespace CaptivatePrime.Services.Api
{
    public static class LoLEntryLookup
    {
        public static async Task<LoLEntry> DummyMethodForLoList(this IAuthPrimeApi api, string loId)
        {
            var response = await api.GetLearningObject(loId, Authorize.Instance.getAuthForHeader());
            var lo = await Locator.Current.GetService<IJsonApiConverter>().Convert<LearningObject>(response);
            return new LoLEntry(lo.Id, lo.Name, lo.LoType);
        }
    }
}
