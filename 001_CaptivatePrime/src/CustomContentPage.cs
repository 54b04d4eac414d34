/*
 * The base of the app's plain content pages. The Android page renderers read its account info to
 * colour the action bar with the account's brand colour; while it is unset they fall back to the
 * account info that Helper keeps.
 */
using CaptivatePrime.Model;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class CustomContentPage : ContentPage
    {
        public AccountInfo accountInfo { get; set; }
    }
}
