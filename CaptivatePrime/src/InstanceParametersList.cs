/*
 * The instance settings of the signed-in account as key/value pairs, each value a JSON object.
 * "leaderboard" holds LeaderBoardSettings: the leaderboard shows when the account has
 * gamification on.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using Newtonsoft.Json;

namespace CaptivatePrime
{
    public static class InstanceParametersList
    {
        public static Task<Dictionary<string, string>> GetSettings()
        {
            return Task.Run(() =>
            {
                var settings = new Dictionary<string, string>();
                AccountInfo account = DataStore.Instance.getAccountInfoIfExistsSync();
                if (account != null)
                {
                    settings["leaderboard"] = JsonConvert.SerializeObject(new LeaderBoardSettings { showLeaderboard = account.GamificationEnabled });
                }
                return settings;
            });
        }
    }
}
