/*
 * The navigation page that holds the drawer's detail stack. Its bar takes the account's brand
 * colour ("brandColor" in the theme data of the stored account info) with black or white text,
 * whichever reads better on it.
 */
using System;

using CaptivatePrime.Utils;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class BrandingNavigationPage : NavigationPage
    {
        public BrandingNavigationPage(Page root) : base(root)
        {
            string themeData = Helper.Instance.getStoredAccountInfo()?.ThemeData;
            if (string.IsNullOrEmpty(themeData))
            {
                return;
            }
            try
            {
                Color brand = Color.FromHex(JObject.Parse(themeData)["brandColor"].ToString());
                BarBackgroundColor = brand;
                // Perceived brightness 0.299R + 0.587G + 0.114B of at least half gives black text.
                BarTextColor = brand.R * 0.299 + brand.G * 0.587 + brand.B * 0.114 >= 0.5 ? Color.Black : Color.White;
            }
            catch (Exception)
            {
                // Theme data without a readable brand colour leaves the default bar.
            }
        }
    }
}
