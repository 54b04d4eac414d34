/*
 * Declares storage of string dictionaries keyed by provider and user, plus single named records.
 */
using System.Collections.Generic;

namespace CaptivatePrime
{
    public interface ISecuredDataProvider
    {
        Dictionary<string, string> Retreive(string providerName, string userId);
        /// <summary>
        /// Takes userId before providerName, the reverse of the order in Retreive.
        /// </summary>
        void Store(string userId, string providerName, IDictionary<string, string> data);
        void Clear(string providerName, string accountKey = null);
        void StoreRecord(string tokenName, string tokenValue);

        string RetrieveRecord(string tokenName);
    }
}
