/*
 * Exposes one command that builds a help-page address in the current two-letter locale and hands
 * it to the platform service to open.
 */
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using Plugin.Connectivity;
using ReactiveUI;
using System.Reactive;
using Xamarin.Forms;

namespace CaptivatePrime.ViewModels
{
    public class PrivacyAgreementPageViewModel : BaseViewModel
    {
        public ReactiveCommand<Unit, Unit> LearnMoreCommand { get; protected set; }
        public PrivacyAgreementPageViewModel()
        {
            LearnMoreCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                string url, langCode;
                // The two-character locale code is appended as the address suffix, so the opened
                // page matches the app's language.
                langCode = CaptivatePrime.Utils.Helper.Instance.GetCurrentLocaleInTwoChars();
                url = "https://www.vendor.example/go/mobile-usage-faq-linkfree_" + langCode;
                // The platform implementation is resolved from DependencyService at each
                // execution, not cached.
                var platformcontext = DependencyService.Get<IPlatformServices>();
                platformcontext.OpenUrl(url);
                
            });
        }

    }
}
