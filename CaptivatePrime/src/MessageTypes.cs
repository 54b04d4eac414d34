/*
 * Names of the messages that pages send to one another.
 */
namespace CaptivatePrime
{
    public static class MessageTypes
    {
        /// <summary>
        /// Sent by the immersive home so that the tab indicator moves to the current tab.
        /// </summary>
        public const string UpdateTabIndicator = "UpdateTabIndicator";
    }
}
