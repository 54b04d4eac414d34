/*
 * Names of the messages that pages subscribe to.
 */
namespace CaptivatePrime
{
    public static class MessageKeys
    {
        /// <summary>
        /// Sent when the user picks another language, so pages reload their texts.
        /// </summary>
        public const string LanguageChange = "LanguageChange";
    }
}
