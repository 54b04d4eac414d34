/*
 * Attribute names of the analytics events (Analytics.TrackEvent) that the home screen sends.
 */
namespace CaptivatePrime
{
    /// <summary>
    /// Each member is a const string, so callers compiled in other assemblies embed these values; a
    /// changed value reaches them only after they are rebuilt.
    /// </summary>
    public static class GrowthKeys
    {
        public const string TYPE = "type";
        public const string SUBTYPE = "subtype";
        public const string ACTION = "action";
        public const string EVENT = "event";
        public const string SOURCE = "source";
        public const string LO_TYPE = "lo_type";
        public const string ID = "id";
        public const string TITLE = "title";
        /// <summary>
        /// The member names drop the underscore that the values keep, as in USERID for "user_id";
        /// the string, not the member name, is what gets sent.
        /// </summary>
        public const string USERID = "user_id";
        public const string OBJECTID = "object_id";
        public const string TARGET_ID = "target_id";
        public const string TARGET_TYPE = "target_type";
        public const string MEMBERSHIP_CATEGORY = "membership_category";
    }
}
