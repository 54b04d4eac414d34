/*
 * Paging request for the home screen's server lists: which list is paged (PaginationType), how
 * many items a page takes, the offset query text appended to the request (stringToken) and, for
 * leaderboard entries, the learning-object restriction the entries are limited to.
 */
namespace CaptivatePrime.Services
{
    public enum PaginationType
    {
        home,
        lo,
        leaderboard,
        leaderboardentries,
        LeaderboardWidgetsettings,
        Global_Reco
    }

    public class Pagination
    {
        /// <summary>
        /// Size of the first page of a list (the leaderboard asks for 20 entries at a time).
        /// </summary>
        public const int FIRST_PAGE = 20;

        public Pagination(PaginationType type, int take = FIRST_PAGE, string restriction = null)
        {
            Type = type;
            this.take = take;
            Restriction = restriction;
        }

        public PaginationType Type { get; }

        public string Restriction { get; }

        public int take { get; set; }

        public string stringToken { get; set; }
    }
}
