/*
 * The base of the social web page (SocialWebpage): its Android renderer colours the header from
 * accountInfo, or from the stored account when it is null.
 */
using CaptivatePrime.Model;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class SocialWebContentPage : ContentPage
    {
        public AccountInfo accountInfo { get; set; }
    }
}
