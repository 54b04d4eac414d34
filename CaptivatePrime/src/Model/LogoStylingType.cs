/*
 * Lists three logo styles: logo with name, logo only, or name only.
 */
namespace CaptivatePrime.Model
{
    public enum LogoStylingType
    {
        LOGO_NAME,
        LOGO_ONLY,
        NAME_ONLY
    }
}
