/*
 * Xamarin.Forms view with no behaviour of its own, holding public references to a search page and
 * search view model; the empty constructor leaves both null.
 */
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class CustomSocialSearchView : View
    {
        public SearchPageViewModel viewModel;
        public SearchPage searchPage;
        public CustomSocialSearchView()
        {
        }
    }
}
