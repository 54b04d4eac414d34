/*
 * Holds a user's profile from the JSON API: avatar, name, role, bio, points and locales. The
 * constructor watches PointsEarned and maps it to a badge image through fixed point thresholds,
 * exposed as BadgeLevelImage. Reading Profile turns the stored role keyword into a localized
 * label, while the field keeps the raw keyword. FirstName and BadgeLevelImage carry JsonIgnore,
 * and id and userId both return Id.
 */
using System;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using Newtonsoft.Json;
using ReactiveUI;
using Xamarin.Forms;

using System.Reactive.Concurrency;
namespace CaptivatePrime.Model
{
    public class UserInfo : PrimeJsonApiResponseBase
    {
        string _avatarUrl;
        string _name;
        string _profile;
        string _bio;
        /// <summary>
        /// Public backing field for PointsEarned; a direct write skips notification, so the badge
        /// image does not update.
        /// </summary>
        public string _pointsEarned;
        string _contentLocale;
        string _uILocale;

        ObservableAsPropertyHelper<string> _badgeLevelImage;

        /// <summary>
        /// Point floors for each badge, in ascending order; the nested checks below rely on that
        /// order.
        /// </summary>
        readonly int BRONZE = 1500;
        readonly int SILVER = 2500;
        readonly int GOLD = 3500;
        readonly int PLATINUM = 5000;

        public UserInfo()
        {
            // Runs once on construction and again on each change; e.g. "2600" passes 1500 and 2500
            // but not 3500, giving "Silver.png". Null or empty points give "Bronze.png".
            _badgeLevelImage = this.WhenAnyValue(x => x.PointsEarned)
                             .Select(x =>
                             {
                                 if (String.IsNullOrEmpty(PointsEarned))
                                 {
                                     return "Bronze.png";
                                 }

                                 // Reads the property, not the lambda's x; text that is not a
                                 // whole number, such as "12.5", makes int.Parse throw.
                                 int points = int.Parse(PointsEarned);
                                 if (points >= BRONZE)
                                 {
                                     if (points >= SILVER)
                                     {
                                         if (points >= GOLD)
                                         {
                                             if (points >= PLATINUM)
                                             {
                                                 return "Platinum.png";
                                             }
                                             return "Gold.png";
                                         }
                                         return "Silver.png";
                                     }
                                     return "Bronze.png";
                                 }
                                 // Below 1500, including negative points, the bronze badge still
                                 // shows.
                                 return "Bronze.png";
                             })
                            .ToProperty(this, x => x.BadgeLevelImage);
        }


        [DataMember]
        public string AvatarUrl
        {
            get { return _avatarUrl; }
            set { this.RaiseAndSetIfChanged(ref _avatarUrl, value); }
        }

        [DataMember]
        public string Name
        {
            get { return _name; }
            set
            {
                this.RaiseAndSetIfChanged(ref _name, value);
            }
        }

        /// <summary>
        /// The first word of Name, for greetings; not stored.
        /// </summary>
        [JsonIgnore]
        public string FirstName
        {
            // Null Name gives null; "  First Last " trims to "First Last" and gives "First".
            get { return Name?.Trim().Split(' ')[0]; }
        }

        [DataMember]
        public string Profile
        {
            get
            {

                // Returns the localized label for known roles, so the raw keyword cannot be read
                // through this getter.
                return getProfile(_profile);
            }
            set { this.RaiseAndSetIfChanged(ref _profile, value); }
        }


        [DataMember]
        public string Bio
        {
            get { return _bio; }
            set { this.RaiseAndSetIfChanged(ref _bio, value); }
        }

        [DataMember]
        public string PointsEarned
        {
            get { return _pointsEarned; }
            set
            {

                this.RaiseAndSetIfChanged(ref _pointsEarned, value);
            }
        }

        [DataMember]
        public string ContentLocale
        {
            get { return _contentLocale; }
            set { this.RaiseAndSetIfChanged(ref _contentLocale, value); }
        }

        [DataMember]
        public string UILocale
        {
            get { return _uILocale; }
            set { this.RaiseAndSetIfChanged(ref _uILocale, value); }
        }

        [JsonIgnore]
        public string BadgeLevelImage
        {
            get { return _badgeLevelImage.Value; }
        }

        /// <summary>
        /// Compares case-sensitively against four role keywords; any other value, including null,
        /// comes back unchanged.
        /// </summary>
        private string getProfile(string profile)
        {

            if (profile != null)

            {
                var value = profile;
                if (value.Equals("learner"))
                {
                    return Resources.Strings.Learner;

                }
                else if (value.Equals("admin"))
                {
                    return Resources.Strings.Admin;

                }

                else if (value.Equals("author"))
                {
                    return Resources.Strings.Author;

                }

                else if (value.Equals("instructor"))
                {
                    return Resources.Strings.Instructor;
                }

            }
            return profile;
        }

        /// <summary>
        /// The home's names: id and userId are Id; acl holds the leaderboard rights and
        /// currentRank the rank the leaderboard gave.
        /// </summary>
        public string id => Id;
        public string userId => Id;
        public UserAcl acl { get; set; }
        public int currentRank { get; set; }
    }
}
