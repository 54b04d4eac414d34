/*
 * An empty page derived from CustomContentPage; its constructor loads the XAML, and its appearing
 * and disappearing overrides only pass control to the base class.
 */
using Microsoft.AppCenter.Analytics;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CaptivatePrime.Helpers;
using CaptivatePrime.ViewModels;

namespace CaptivatePrime
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShortcutsPage : CustomContentPage
    {
        public ShortcutsPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
    }
}
