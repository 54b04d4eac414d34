/*
 * Builds the learner's list of localized help links and opens whichever one is selected. At
 * construction it runs GetLinks once, which loads account info, picks each help link's name and
 * address for the preferred locale with an en-US fallback, and appends complete entries to Links
 * with an icon chosen by position. Selecting an entry turns a bare email address into a mailto:
 * link, drops mailto: links with invalid addresses, and hands everything else to the platform URL
 * opener.
 */
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using ReactiveUI;
using Xamarin.Forms;
using System.Reactive.Linq;
using System.Reactive;
using System;
using System.Net.Http;

using System.Linq;
using CaptivatePrime.Views;

namespace CaptivatePrime
{
    public class LinksPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Counts links already added; getImageSource reads it before the increment, so the value
        /// picks the icon for the next entry.
        /// </summary>
        int linksCount;

        public ReactiveCommand<Unit, AccountInfo> GetLinks { get; protected set; }

        private LinksInfo _linkSelected;
        public LinksInfo LinkSelected
        {
            get
            {
                return _linkSelected;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _linkSelected, value);
            }
        }

        private ReactiveList<LinksInfo> _links = new ReactiveList<LinksInfo>();
        public ReactiveList<LinksInfo> Links { get { return _links; } set { this.RaiseAndSetIfChanged(ref _links, value); } }

        IPlatformServices _platfromServices = DependencyService.Get<IPlatformServices>();

        public LinksPageViewModel()
        {
            // Fires only when the selection changes to a non-null value, so picking the same entry
            // again emits nothing.
            this.WhenAnyValue(x => x.LinkSelected).Where(x => (LinkSelected != null)).Subscribe(

                (x) =>
                {


                    var link = LinkSelected.Link;

                    if (link == null)
                    {
                        return;
                    }


                    // A bare address that passes IsValidEmail gains the mailto: prefix, and a
                    // mailto: link whose remainder fails the check is dropped. Anything else, such
                    // as a web page address with no @, fails the check and is opened unchanged.
                    if (link.StartsWith("mailto:", StringComparison.Ordinal) == false && IsValidEmail(link))
                    {
                        link = string.Format("mailto:{0}", link);
                    }
                    else if (link.StartsWith("mailto:", StringComparison.Ordinal) == true)
                    {
                        // Skips the seven characters of "mailto:" so only the address part is
                        // validated.
                        var email = link.Substring(7);
                        if (!IsValidEmail(email))
                        {
                            return;
                        }
                    }

                    _platfromServices.OpenUrl(link);
                }
                );

            GetLinks = ReactiveCommand.CreateFromTask(() =>
            {
                return DataStore.Instance.GetObjectAndUpdate<AccountInfo>("accountInfo", FetchFunctions.GetAccountInfo);

            });

            GetLinks.Subscribe(
              async (x) =>
              {
                  // Falls back to en-US when no preferred language is set.
                  var currentUserLocale = Helper.Instance.GetPreferredLanguage();
                  if (currentUserLocale.Equals(""))
                  {
                      currentUserLocale = "en-US";
                  }
                  if (String.IsNullOrEmpty(currentUserLocale)) { currentUserLocale = "en-US"; }

                  if (x?.LearnerHelpLinks != null)
                  {
                      foreach (var link in x.LearnerHelpLinks)
                      {
                          var linksInfo = new LinksInfo();

                          // Prefers the user's locale, then en-US; if neither exists, Name and
                          // Link stay null and the entry is skipped below. Example: preferred
                          // fr-FR with only de-DE and en-US entries yields the en-US name and
                          // link.
                          var selectedLocale = link?.LocalizedHelpLink?.
                                                    FirstOrDefault(item => item.Locale.Equals(currentUserLocale)) ??
                                            link?.LocalizedHelpLink?.
                                                    FirstOrDefault(item => item.Locale.Equals("en-US")) ??
                                            link?.LocalizedHelpLink?.
                                                    FirstOrDefault(item => item.Locale.Equals(currentUserLocale));

                          linksInfo.Name = selectedLocale?.Name;
                          linksInfo.Link = selectedLocale?.Link;
                          // Assigned before linksCount is incremented, so the first added link
                          // gets help_icon.png, the second admin_icon.png and all later ones
                          // links.png; skipped entries do not advance the count.
                          linksInfo.Source = getImageSource();

                          if (linksInfo.Name != null && linksInfo.Link != null)
                          {
                              // Entries are appended without clearing Links, so each run of
                              // GetLinks adds to what is already there.
                              Links.Add(linksInfo);
                              linksCount++;
                          }
                      }
                  }
              }
          );

            GetLinks.ThrownExceptions.Subscribe(ex =>
            {
                // A failed load only sets the inherited ErrorHandling flag; Links keeps whatever
                // it already holds.
                ErrorHandling = true;
            }
            );
            Observable.Return(Unit.Default).InvokeCommand(GetLinks);
        }

        private string getImageSource()
        {
            if (linksCount == 0)
                return "help_icon.png";
            else if (linksCount == 1)
                return "admin_icon.png";
            return "links.png";
        }

        public bool IsValidEmail(string emailaddresses)
        {
            // Splits on commas if any are present, otherwise on semicolons. Empty pieces are
            // skipped, so a string of only separators counts as valid. Returns false as soon as
            // one piece fails to parse as a MailAddress.
            var addresses = (emailaddresses.Contains(",")) ? emailaddresses.Split(',') : emailaddresses.Split(';');
            try
            {
                foreach (var email in addresses)
                {
                    if (!String.IsNullOrEmpty(email))
                    {
                        var m = new System.Net.Mail.MailAddress(email);
                    }
                }

                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

}
