/*
 * The images and texts of the immersive home page's header as the side menu opens and closes: the
 * menu button, the search icon and the heading.
 */
using CaptivatePrime.Resources;

namespace CaptivatePrime
{
    public static class NamedResources
    {
        public const string MenuButtonLightHighContrast = "hamburgerGray.png";
        public const string LeftArrow = "black_back.png";
        public const string SearchButtonDarkHighContrast = "searchBlack.png";
        public const string SearchButtonLight = "searchWhite.png";

        public static string LearnerAppTitle => Strings.Learner;

        public static string SideMenuOptionJourneysText => Strings.SideMenuOptionJourneysText;
    }
}
