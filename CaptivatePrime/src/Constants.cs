/*
 * Fixed values that the pages read: colours, sizes in device-independent units, thresholds,
 * timeouts, cache and message keys, and the list-or-tile and filter choices of the learner page.
 */
using System;

using CaptivatePrime.Utils;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public static class Constants
    {
        /// <summary>
        /// How a list of learning objects is shown; its lower-case name is the cached choice.
        /// </summary>
        public enum Type
        {
            List,
            Tile
        }

        /// <summary>
        /// What the learner page groups its list by.
        /// </summary>
        public enum FilterType
        {
            Title,
            Genre
        }

        /// <summary>
        /// Background of the activity chart; the chart's text is white. The tab bar's grey.
        /// </summary>
        public const string LINECHARTCOLOR = "#323232";

        /// <summary>
        /// Message sent when the immersive home appears, so that the shell repaints behind it.
        /// </summary>
        public const string ChangeBackground = "ChangeBackground";

        /// <summary>
        /// The default brand blue, the colour used when an account has no theme.
        /// </summary>
        public static readonly Color ImmersiveCatalogBackgroundColor = Color.FromHex("#004685");

        public static readonly Color AssessmentsBackgroundColor = Color.FromHex("#323232");

        /// <summary>
        /// The headline card URL that stands for the my-learning analytics tab rather than a page,
        /// named like its sibling "Immersive_AddSkill".
        /// </summary>
        public const string MyLearningAnalyticsImmersiveUrlMagicString = "Immersive_MyLearningAnalytics";

        /// <summary>
        /// Start of the URL that activates recommendations for a skill; the user id and the
        /// activity parameters follow.
        /// </summary>
        public static string ActivateLORecommendations
        {
            get { return Paths.getBLServerHostName() + "/recommendations/activate?userid="; }
        }

        /// <summary>
        /// Scroll offsets up to which the header image stays visible.
        /// </summary>
        public const double TileViewScrollHeightThreshold = 60;

        public const double ListViewScrollHeightThreshold = 60;

        /// <summary>
        /// Columns of tiles on a phone: the tile height is the screen height over this.
        /// </summary>
        public const int Columns = 2;

        /// <summary>
        /// Square thumbnail sides, multiplied by the device density.
        /// </summary>
        public const double SmallTileThumbWidthHeight = 80;

        public const double MediumTileThumbWidthHeight = 150;

        public const double CarouselDataItemLandscapeHeightWidth = 200;

        public const double TablegCarouselDataItemLandscapeHeightWidth = 120;

        /// <summary>
        /// Longest wait for a cached list while a page restores its state.
        /// </summary>
        public static readonly TimeSpan InitializationTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// How long, in days, a page's cached choices are kept.
        /// </summary>
        public const double CacheValidityDays = 30;

        /// <summary>
        /// Part of the cache keys of videos that are being downloaded.
        /// </summary>
        public const string DownloadingVideoLookup = "_downloading";
    }
}
