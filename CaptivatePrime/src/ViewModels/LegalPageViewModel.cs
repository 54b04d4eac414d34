/*
 * Exposes localized privacy policy, terms of use and third-party notice links as bindable
 * view-model state, along with three commands that open those pages. The constructor resolves the
 * device locale once, fills the three link properties from fixed per-locale dictionaries, and
 * builds each command as a closure over that same locale. Each command chooses how to open a page
 * by runtime platform: Android goes through a platform service, and every other platform uses the
 * Xamarin.Forms URI opener.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using CaptivatePrime.Views;
using ReactiveUI;
using Splat;
using Xamarin.Forms;

namespace CaptivatePrime.ViewModels
{
	public class LegalPageViewModel : BaseViewModel
    {
		/// <summary>
		/// Gets the policy button.
		/// </summary>
		/// <value>The policy button.</value>
		public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> PolicyButton
        {
            get;
            // The constructor assigns this once; the protected setter lets a subclass swap in a
            // different command afterwards.
            protected set;
        }

		/// <summary>
		/// Gets the TOU button.
		/// </summary>
		/// <value>The TOU button.</value>
		public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> TOUButton
        {
            get;
            protected set;
        }

		/// <summary>
		/// Gets the third party button.
		/// </summary>
		/// <value>The third party button.</value>
		public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ThirdPartyButton
        {
            get;
            protected set;
        }

        /// <summary>
        /// Holds the value that ThirdPartyLink reports; it is set only through the property, so
        /// bindings receive change notifications.
        /// </summary>
        string _thirdPartyLink;

        public string ThirdPartyLink
        {
            get
            {
                return _thirdPartyLink;
            }
            set
            {
                // RaiseAndSetIfChanged assigns the value and raises property-changed only when it
                // differs from the current one, so setting the same link twice notifies bindings
                // once.
                this.RaiseAndSetIfChanged(ref _thirdPartyLink, value);
            }
        }
        string _touLink;

        public string TouLink
        {
            get
            {
                return _touLink;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _touLink, value);
            }
        }
        string _policyLink;

        public string PolicyLinkUrl
        {
            get
            {
                return _policyLink;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _policyLink, value);
            }
        }

		#region Links for different locales
		/// Policy link for different locales
		Dictionary<string, string> locPolicyLink = new Dictionary<string, string>
        {
            { "en","http://legal.example/go/privacy_policy_touchapps"},
            {"de","http://legal.example/go/privacy_policy_touchapps_de"},
            {"fr","http://legal.example/go/privacy_policy_touchapps_fr"},
            {"it","http://legal.example/go/privacy_policy_touchapps_it"},
            {"es","http://legal.example/go/privacy_policy_touchapps_es"},
            {"ja","http://legal.example/go/privacy_policy_touchapps_jp"},
            {"kr","http://legal.example/go/privacy_policy_touchapps_kr"},
            {"nl","http://legal.example/go/privacy_policy_touchapps_nl"},
            {"no","http://legal.example/go/privacy_policy_touchapps_no"},
            {"nb","http://legal.example/go/privacy_policy_touchapps_no"},
            {"pl","http://legal.example/go/privacy_policy_touchapps_pl"},
            {"pt","http://legal.example/go/privacy_policy_touchapps_pt"},
            {"ru","http://legal.example/go/privacy_policy_touchapps_ru"},
            {"th","http://legal.example/go/privacy_policy_touchapps"},
            {"tr","http://legal.example/go/privacy_policy_touchapps_tr"},
            {"cn","http://legal.example/go/privacy_policy_touchapps_cn"},
        };

		/// Third party link for different locales
		Dictionary<string, string> locThirdPartyLink = new Dictionary<string, string>
        {
            { "en","http://legal.example/go/thirdparty"},
            {"de","http://legal.example/go/thirdparty_de"},
            {"fr","http://legal.example/go/thirdparty_fr"},
            {"it","http://legal.example/go/thirdparty_it"},
            {"es","http://legal.example/go/thirdparty_es"},
            {"ja","http://legal.example/go/thirdparty_jp"},
            {"kr","http://legal.example/go/thirdparty_kr"},
            {"nl","http://legal.example/go/thirdparty_nl"},
            {"no","http://legal.example/go/thirdparty_no"},
            {"nb","http://legal.example/go/thirdparty_no"},
            {"pl","http://legal.example/go/thirdparty_pl"},
            {"pt","http://legal.example/go/thirdparty"},
            {"ru","http://legal.example/go/thirdparty_ru"},
            {"th","http://legal.example/go/thirdparty"},
            {"tr","http://legal.example/go/thirdparty_tr"},
            {"cn","http://legal.example/go/thirdparty_cn"},
        };

		/// TOU link for different locales
		Dictionary<string, string> locTOULink = new Dictionary<string, string>
        {
            { "en","http://www.legal.example/special/misc/terms.html"},
            {"de","https://www.legal.example/de/special/misc/terms.html"},
            {"fr","https://www.legal.example/fr/special/misc/terms.html"},
            {"it","https://www.legal.example/it/special/misc/terms.html"},
            {"es","https://www.legal.example/es/special/misc/terms.html"},
            {"ja","https://www.legal.example/jp/special/misc/terms.html"},
            {"kr","https://www.legal.example/kr/special/misc/terms.html"},
            {"nl","https://www.legal.example/nl/special/misc/terms.html"},
            {"no","https://www.legal.example/no/special/misc/terms.html"},
            {"nb","https://www.legal.example/no/special/misc/terms.html"},
            {"pl","https://www.legal.example/pl/special/misc/terms.html"},
            {"pt","https://www.legal.example/pt/special/misc/terms.html"},
            {"ru","https://www.legal.example/ru/special/misc/terms.html"},
            {"th","http://www.legal.example/special/misc/terms.html"},
            {"tr","https://www.legal.example/tr/special/misc/terms.html"},
            {"cn","https://www.legal.example/cn/special/misc/terms.html"},
        };

        #endregion

        /// <summary>
        /// No arguments are taken; all link data comes from the instance dictionaries and the
        /// locale helper.
        /// </summary>
        public LegalPageViewModel()
        {
            // This value is captured by all three command lambdas below, so the buttons keep
            // opening the pages for the locale seen at construction even if the device language
            // changes later.
            var locale = Helper.Instance.GetCurrentLocaleInTwoChars();

            // The dictionary indexer throws KeyNotFoundException for a code that is not one of the
            // sixteen listed keys, so an unlisted locale makes the constructor throw before any
            // command exists. For example, "nb" resolves to the same pages as "no", and "th" gets
            // the same policy and third-party pages as "en".
            PolicyLinkUrl = locPolicyLink[locale];
            TouLink = locTOULink[locale];
            // In the third-party table, "pt" also points at the "en" page, unlike its policy and
            // terms entries.
            ThirdPartyLink = locThirdPartyLink[locale];

            // The commands look up the dictionaries again instead of reading PolicyLinkUrl,
            // TouLink or ThirdPartyLink. Assigning one of those properties later changes only what
            // is bound, not the page that opens.
            PolicyButton = ReactiveCommand.Create(() =>
            {
                // Device.RuntimePlatform is compared with the Android constant. Every non-Android
                // platform falls to the else branch.
                if (Device.RuntimePlatform == Device.Android)
                {
                    // On Android, the raw string is passed to whatever IPlatformServices
                    // implementation is registered with DependencyService.
                    DependencyService.Get<IPlatformServices>().OpenUrl(locPolicyLink[locale]);
                }
                else
                { 
                    // Device.OpenUri takes a Uri, so the string is parsed here at every tap rather
                    // than once at construction.
                    Device.OpenUri(new Uri(locPolicyLink[locale]));
                }
            });
            // The terms command uses the same platform split with the terms table. The "en" and
            // "th" entries there use plain http, while the other locales use https.
            TOUButton = ReactiveCommand.Create(() =>
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    DependencyService.Get<IPlatformServices>().OpenUrl(locTOULink[locale]);
                }
                else
                {

                    Device.OpenUri(new Uri(locTOULink[locale]));
                }
            });
            // The third-party command follows the same pattern and reads the third-party table
            // with the captured locale.
            ThirdPartyButton = ReactiveCommand.Create(() =>
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    DependencyService.Get<IPlatformServices>().OpenUrl(locThirdPartyLink[locale]);
                }
                else
                {

                    Device.OpenUri(new Uri(locThirdPartyLink[locale]));
                }
            });

        }
    }
}
