/*
 * Leaderboard options of the home screen: the instance setting that turns the leaderboard on
 * (LeaderBoardSettings, read from JSON) and the leaderboard widget's configuration
 * (LeaderboardTabWidget), which may restrict the entries to some learning objects.
 */
namespace CaptivatePrime.Model
{
    public class LeaderBoardSettings
    {
        public bool showLeaderboard { get; set; }
    }

    public class LeaderboardTabWidget
    {
        public bool useAdvancedPolicy { get; set; }

        public string loRestriction { get; set; }
    }
}
