/*
 * Holds account-wide settings read from the JSON API: branding, login, feature flags, locale,
 * theme and layout, plus lists of terminology, locales and help links. Most properties store into
 * a private field through ReactiveUI's RaiseAndSetIfChanged, which raises a change notice only
 * when the new value differs, so bound views refresh on real changes. LogoUrl alone rewrites its
 * input, turning a missing or SVG logo into a bundled image name. The nested types Locales,
 * Terminology, HelpLinks and LocalizedHelpLinks follow the same field-plus-notice pattern, with
 * each HelpLinks holding a list of LocalizedHelpLinks.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    /// <summary>
    /// Serialized members carry DataMember; showPointsOnHomePage below does not. clientCatalogUrl
    /// does, but like showPointsOnHomePage it is a plain auto-property that raises no change notice
    /// when set.
    /// </summary>
    public class AccountInfo : PrimeJsonApiResponseBase
    {
        private string _name;
        private string _subDomain;
        private string _host;
        private string _logoUrl;
        private string _loginUrl;
        private LogoStylingType _logoStyling;
        private bool _loginInBrowser;
        /// <summary>
        /// A plain List: adding or removing items raises no notice. Assigning a different list
        /// instance does, because RaiseAndSetIfChanged compares the references.
        /// </summary>
        private List<string> _disabledApps;
        private bool _gamificationEnabled;
        private bool _showEffectiveness;
        private bool _moduleResetEnabled;
        private string _locale;
        private bool _hideRetiredTrainings;
        private string _pageSetting;
        private string _themeData;
        /// <summary>
        /// ReactiveList raises its own collection events when items change, while the property
        /// notice fires only when a different list instance is assigned.
        /// </summary>
        private ReactiveList<Terminology> _accountTerminologies;
        private ReactiveList<Locales> _contentLocales;
        private ReactiveList<HelpLinks> _learnerHelpLinks;
        private ReactiveList<Locales> _uILocales;
        private bool _enableOffline;
        private bool _enableSocialLearning;
        private string _learnerLayout;

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { this.RaiseAndSetIfChanged(ref _name, value, nameof(Name)); }
        }
        [DataMember]
        public string SubDomain
        {
            get { return _subDomain; }
            set { this.RaiseAndSetIfChanged(ref _subDomain, value, nameof(SubDomain)); }
        }
        [DataMember]
        public string Host
        {
            get { return _host; }
            set { this.RaiseAndSetIfChanged(ref _host, value, nameof(Host)); }
        }
        [DataMember]
        public string LogoUrl
        {
            // Returns the rewritten value, so once the setter has run a read never yields null or
            // empty; before any set it is null.
            get { return _logoUrl; }
            // Null, empty or any value containing ".svg" is replaced with accountlogo.png. For
            // example, "logo.svg" becomes accountlogo.png while "logo.png" is kept. The check is
            // case-sensitive, so ".SVG" passes through, and "a.svg.png" is also replaced.
            set {
                if (string.IsNullOrEmpty(value) || value.Contains(".svg"))
                {
                    _logoUrl = "accountlogo.png";
                }
                else
                {
                    _logoUrl = value;
                }
                // Raised on every set, even when the stored value is unchanged, unlike the
                // properties that go through RaiseAndSetIfChanged.
                this.RaisePropertyChanged();
            }
        }
        [DataMember]
        public string LoginUrl
        {
            get { return _loginUrl; }
            set { this.RaiseAndSetIfChanged(ref _loginUrl, value, nameof(LoginUrl)); }
        }
        [DataMember]
        public LogoStylingType LogoStyling
        {
            get { return _logoStyling; }
            set { this.RaiseAndSetIfChanged(ref _logoStyling, value, nameof(LogoStyling)); }
        }
        [DataMember]
        public bool LoginInBrowser
        {
            get { return _loginInBrowser; }
            set { this.RaiseAndSetIfChanged(ref _loginInBrowser, value, nameof(LoginInBrowser)); }
        }
        [DataMember]
        public List<string> DisabledApps
        {
            get { return _disabledApps; }
            set { this.RaiseAndSetIfChanged(ref _disabledApps, value, nameof(DisabledApps)); }
        }
        /// <summary>
        /// This flag and the other booleans read false until a value is assigned.
        /// </summary>
        [DataMember]
        public bool GamificationEnabled
        {
            get { return _gamificationEnabled; }
            set { this.RaiseAndSetIfChanged(ref _gamificationEnabled, value, nameof(GamificationEnabled)); }
        }
        [DataMember]
        public bool ShowEffectiveness
        {
            get { return _showEffectiveness; }
            set { this.RaiseAndSetIfChanged(ref _showEffectiveness, value, nameof(ShowEffectiveness)); }
        }
        [DataMember]
        public bool ModuleResetEnabled
        {
            get { return _moduleResetEnabled; }
            set { this.RaiseAndSetIfChanged(ref _moduleResetEnabled, value, nameof(ModuleResetEnabled)); }
        }
        [DataMember]
        public string Locale
        {
            get { return _locale; }
            set { this.RaiseAndSetIfChanged(ref _locale, value, nameof(Locale)); }
        }
        [DataMember]
        public bool HideRetiredTrainings
        {
            get { return _hideRetiredTrainings; }
            set { this.RaiseAndSetIfChanged(ref _hideRetiredTrainings, value, nameof(HideRetiredTrainings)); }
        }
        [DataMember]
        public string PageSetting
        {
            get { return _pageSetting; }
            set { this.RaiseAndSetIfChanged(ref _pageSetting, value, nameof(PageSetting)); }
        }
        /// <summary>
        /// Kept as the text received, like PageSetting and LearnerLayout; nothing here parses or
        /// checks it.
        /// </summary>
        [DataMember]
        public string ThemeData
        {
            get { return _themeData; }
            set { this.RaiseAndSetIfChanged(ref _themeData, value, nameof(ThemeData)); }
        }
        [DataMember]
        public ReactiveList<Terminology> AccountTerminologies
        {
            get { return _accountTerminologies; }
            set { this.RaiseAndSetIfChanged(ref _accountTerminologies, value, nameof(AccountTerminologies)); }
        }
        [DataMember]
        public ReactiveList<Locales> ContentLocales
        {
            get { return _contentLocales; }
            set { this.RaiseAndSetIfChanged(ref _contentLocales, value, nameof(ContentLocales)); }
        }
        [DataMember]
        public ReactiveList<HelpLinks> LearnerHelpLinks
        {
            get { return _learnerHelpLinks; }
            set { this.RaiseAndSetIfChanged(ref _learnerHelpLinks, value, nameof(LearnerHelpLinks)); }
        }
        [DataMember]
        public ReactiveList<Locales> UILocales
        {
            get { return _uILocales; }
            set { this.RaiseAndSetIfChanged(ref _uILocales, value, nameof(UILocales)); }
        }
        [DataMember]
        public bool EnableOffline
        {
            get { return _enableOffline; }
            set { this.RaiseAndSetIfChanged(ref _enableOffline, value, nameof(EnableOffline)); }
        }
        [DataMember]
        public bool EnableSocialLearning
        {
            get { return _enableSocialLearning; }
            set { this.RaiseAndSetIfChanged(ref _enableSocialLearning, value, nameof(EnableSocialLearning)); }
        }
        [DataMember]
        public string LearnerLayout
        {
            get { return _learnerLayout; }
            set { this.RaiseAndSetIfChanged(ref _learnerLayout, value, nameof(LearnerLayout)); }
        }

        /// <summary>
        /// Whether the home shows the learner's points (with the leaderboard).
        /// </summary>
        public bool showPointsOnHomePage { get; set; }

        /// <summary>
        /// The page that lists the account's catalogues, read by the immersive home's catalogue
        /// strip.
        /// </summary>
        [DataMember]
        public string clientCatalogUrl { get; set; }
    }
    
    /// <summary>
    /// One locale entry pairing a display Name with a Locale string; AccountInfo uses this type for
    /// both ContentLocales and UILocales.
    /// </summary>
    public class Locales : PrimeJsonApiResponseBase
    {
        private string _name;
        private string _locale;
        [DataMember]
        public string Name
        {
            get { return _name; }
            set { this.RaiseAndSetIfChanged(ref _name, value, nameof(Name)); }
        }
        [DataMember]
        public string Locale
        {
            get { return _locale; }
            set { this.RaiseAndSetIfChanged(ref _locale, value, nameof(Locale)); }
        }

    }
    
    /// <summary>
    /// One renamed term: for an EntityType and Locale, the singular Name and the PluralName.
    /// Nothing in this type picks an entry.
    /// </summary>
    public class Terminology : PrimeJsonApiResponseBase
    {
        private string _entityType;
        private string _locale;
        private string _name;
        private string _pluralName;

        [DataMember]
        public string EntityType
        {
            get { return _entityType; }
            set { this.RaiseAndSetIfChanged(ref _entityType, value, nameof(EntityType)); }
        }
        [DataMember]
        public string Locale
        {
            get { return _locale; }
            set { this.RaiseAndSetIfChanged(ref _locale, value, nameof(Locale)); }
        }
        [DataMember]
        public string Name
        {
            get { return _name; }
            set { this.RaiseAndSetIfChanged(ref _name, value, nameof(Name)); }
        }
        [DataMember]
        public string PluralName
        {
            get { return _pluralName; }
            set { this.RaiseAndSetIfChanged(ref _pluralName, value, nameof(PluralName)); }
        }
    }
    
    /// <summary>
    /// A set of help links with one entry per locale in LocalizedHelpLink. IsDefault is held as a
    /// string, not a bool, so it has to be compared as text.
    /// </summary>
    public class HelpLinks : PrimeJsonApiResponseBase
    {
        private string _isDefault;
        private ReactiveList<LocalizedHelpLinks> _localizedHelpLink;
        [DataMember]
        public string IsDefault
        {
            get { return _isDefault; }
            set { this.RaiseAndSetIfChanged(ref _isDefault, value, nameof(IsDefault)); }
        }
        [DataMember]
        public ReactiveList<LocalizedHelpLinks> LocalizedHelpLink
        {
            get { return _localizedHelpLink; }
            set { this.RaiseAndSetIfChanged(ref _localizedHelpLink, value, nameof(LocalizedHelpLink)); }
        }
    }
    
    public class LocalizedHelpLinks : PrimeJsonApiResponseBase
    {
        private string _link;
        private string _locale;
        [DataMember]
        public string Link
        {
            get { return _link; }
            set { this.RaiseAndSetIfChanged(ref _link, value, nameof(Link)); }
        }
        [DataMember]
        public string Locale
        {
            get { return _locale; }
            set { this.RaiseAndSetIfChanged(ref _locale, value, nameof(Locale)); }
        }
        /// <summary>
        /// A plain auto-property: setting Name raises no change notice, unlike Link and Locale.
        /// </summary>
        [DataMember]
        public string Name { get; set; }
    }
}
