/*
 * Represents one leaderboard row: rank, avatar address, user name, points, whether the row is the
 * current user's, and a social counts object. Ranking and Points are kept as strings, so any
 * numeric use of them needs parsing first.
 */
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class Leaderboard : PrimeJsonApiResponseBase
    {
        private string _ranking;
        private string _avatarUrl;
        private string _userName;
        private string _points;
        private bool _isCurrentUser;

        [DataMember]
        public string Ranking
        {
            get => _ranking;
            set => this.RaiseAndSetIfChanged(ref _ranking, value);
        }

        [DataMember]
        public string AvatarUrl
        {
            get => _avatarUrl;
            set => this.RaiseAndSetIfChanged(ref _avatarUrl, value);
        }

        [DataMember]
        public string UserName
        {
            get => _userName;
            set => this.RaiseAndSetIfChanged(ref _userName, value);
        }

        [DataMember]
        public string Points
        {
            get => _points;
            set => this.RaiseAndSetIfChanged(ref _points, value);
        }

        /// <summary>
        /// The social property declared after this one is a plain auto-property that starts as a
        /// new LeaderboardSocial. It is therefore non-null by default, but it raises no
        /// PropertyChanged when it is replaced.
        /// </summary>
        [DataMember]
        public bool IsCurrentUser
        {
            get => _isCurrentUser;
            set => this.RaiseAndSetIfChanged(ref _isCurrentUser, value);
        }

        /// <summary>
        /// Social counts of the leaderboard tracker.
        /// </summary>
        public LeaderboardSocial social { get; set; } = new LeaderboardSocial();
    }
}
