/*
 * Declares reading, looking up and setting the app's culture.
 */
using System.Globalization;

namespace CaptivatePrime.Resources
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        CultureInfo GetCultureInfo(string netLanguage);

        void SetLocale(CultureInfo ci);
    }
}
