/*
 * Switches of the app's optional home-page parts: CAP2 shows the favourites list, AzureB2CBelviTro
 * hides the partner logos. Both are off unless the app turns them on.
 */
namespace CaptivatePrime
{
    public static partial class Settings
    {
        public static bool CAP2 { get; set; }

        public static bool AzureB2CBelviTro { get; set; }
    }
}
