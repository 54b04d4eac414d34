/*
 * Keys and tags of the immersive home: the application property that says whether the account has
 * recommendations, and the types of the carousel rows built from the filters.
 */
namespace CaptivatePrime
{
    public static class StringConstants
    {
        /// <summary>
        /// Key in Application.Current.Properties; its value is "True" or "False".
        /// </summary>
        public const string HAS_RECOMMENDATIONS = "HasRecommendations";

        /// <summary>
        /// Type of a carousel row for one learning-object type.
        /// </summary>
        public const string TYPES = "Types";

        /// <summary>
        /// Type of the carousel row of learning paths.
        /// </summary>
        public const string LEARNING_PATHS = "LearningPaths";
    }
}
