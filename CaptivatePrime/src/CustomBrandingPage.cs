/*
 * The base of the pages that carry the account's branded action bar (home, catalogue, my learning,
 * boards, the drawer menu). A page made for one of the tab-bar tabs marks that tab as selected in
 * the app's view model each time it appears; on Android each appearance asks the page's renderer
 * to set the action bar.
 */
using Xamarin.Forms;

namespace CaptivatePrime
{
    /// <summary>
    /// The tabs of the tab bar, in its order.
    /// </summary>
    public enum enumAppPage
    {
        Dashboard,
        MyLearning,
        Catalog,
        Social
    }

    public class CustomBrandingPage : ContentPage
    {
        readonly enumAppPage? appPage;

        public CustomBrandingPage()
        {
        }

        public CustomBrandingPage(enumAppPage page)
        {
            appPage = page;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (appPage.HasValue && Application.Current?.BindingContext is AppViewModel app)
            {
                app.SelectedPage = appPage;
            }
            if (Device.RuntimePlatform == Device.Android)
            {
                // The page's renderer sets the branded action bar as the page shows.
                MessagingCenter.Send<string>("", "SetActionBar");
            }
        }
    }
}
