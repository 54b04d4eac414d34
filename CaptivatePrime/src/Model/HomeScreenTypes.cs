/*
 * Small shapes that the immersive home's lists carry beside their items: a page's size and count
 * (PageInfo), the names a recommendation list is built on (IncludedData), a pathway plan to enrol
 * in, a user's leaderboard rights, a post's target, the social part of the leaderboard tracker and
 * the seen flag of the home masthead.
 */
using System.Collections.Generic;

namespace CaptivatePrime.Model
{
    /// <summary>
    /// The page size asked for and the number of entries the list has received so far.
    /// </summary>
    public class PageInfo
    {
        public int take { get; set; }

        public int transactionCount { get; set; }
    }

    public class IncludedData
    {
        public IncludedReferences references { get; set; }
    }

    /// <summary>
    /// What a list was built on: the channel, the skills, the peer groups.
    /// </summary>
    public class IncludedReferences
    {
        public NamedReference channels { get; set; }

        public List<NamedReference> skills { get; set; }

        public List<PeerGroupReference> peerGroup { get; set; }
    }

    public class NamedReference
    {
        public string name { get; set; }
    }

    public class PeerGroupReference
    {
        public string Title { get; set; }
    }

    /// <summary>
    /// A pathway: its own learning object id, the learning path shown first and the ids of the
    /// learning paths enrolled together.
    /// </summary>
    public class PathwayPlan
    {
        public string id { get; set; }

        public string learningPathId { get; set; }

        public List<string> learningPaths { get; set; }
    }

    public class UserAcl
    {
        public AclRights acl { get; set; }
    }

    public class AclRights
    {
        public bool ViewPointsLeader { get; set; }
    }

    /// <summary>
    /// What a post was made on (its board).
    /// </summary>
    public class PostTarget
    {
        public string targetId { get; set; }

        public string targetType { get; set; }
    }

    public class LeaderboardSocial
    {
        public int postcount { get; set; }
    }

    /// <summary>
    /// Set once the learner has seen the home masthead's announcements.
    /// </summary>
    public class HomeScreenMasthead
    {
        public bool Seen { get; set; }
    }
}
