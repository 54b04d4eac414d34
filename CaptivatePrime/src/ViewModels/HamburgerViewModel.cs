/*
 * View model of HamburgerPage, the drawer's menu as a page. It keeps the drawer's rows 1 to 8
 * (the same ids and targets as MasterPage): an upper list of items with icons (HamburgerList)
 * and a lower list of plain texts (HamburgerTextList: scan QR, legal, sign out), the user's
 * name and image, and the version text. Choosing an upper item navigates at once; choosing a
 * text navigates too, except sign out, which the page confirms before calling Navigate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime.ViewModels
{
    public class HamburgerViewModel : BaseViewModel
    {
        IList<Model.MasterPageItem> hamburgerList;
        IList<string> hamburgerTextList;
        Model.MasterPageItem hamburgerSelectedItem;
        string hamburgerTextSelectedItem;
        bool openSettingsPopup;
        string userName;
        ImageSource userImage;
        string avatarUrl;
        string appVersion;

        public HamburgerViewModel()
        {
            Refresh();
            // Upper rows navigate when chosen; the selection is cleared so the same row can be
            // chosen again.
            this.WhenAnyValue(x => x.HamburgerSelectedItem)
                .Where(x => x != null)
                .Subscribe(x =>
                {
                    HamburgerSelectedItem = null;
                    Navigate(x.Title);
                });
            // Sign out is left to the page, which asks first.
            this.WhenAnyValue(x => x.HamburgerTextSelectedItem)
                .Where(x => x != null && !x.Equals(Strings.SignOut))
                .Subscribe(x =>
                {
                    HamburgerTextSelectedItem = null;
                    Navigate(x);
                });
        }

        public IList<Model.MasterPageItem> HamburgerList
        {
            get { return hamburgerList; }
            set { this.RaiseAndSetIfChanged(ref hamburgerList, value); }
        }

        public IList<string> HamburgerTextList
        {
            get { return hamburgerTextList; }
            set { this.RaiseAndSetIfChanged(ref hamburgerTextList, value); }
        }

        public Model.MasterPageItem HamburgerSelectedItem
        {
            get { return hamburgerSelectedItem; }
            set { this.RaiseAndSetIfChanged(ref hamburgerSelectedItem, value); }
        }

        public string HamburgerTextSelectedItem
        {
            get { return hamburgerTextSelectedItem; }
            set { this.RaiseAndSetIfChanged(ref hamburgerTextSelectedItem, value); }
        }

        /// <summary>
        /// Set when the scan row is chosen without camera permission; the page offers the app
        /// settings and clears it.
        /// </summary>
        public bool OpenSettingsPopup
        {
            get { return openSettingsPopup; }
            set { this.RaiseAndSetIfChanged(ref openSettingsPopup, value); }
        }

        public string UserName
        {
            get { return userName; }
            set { this.RaiseAndSetIfChanged(ref userName, value); }
        }

        public ImageSource UserImage
        {
            get { return userImage; }
            set { this.RaiseAndSetIfChanged(ref userImage, value); }
        }

        public string AppVersion
        {
            get { return appVersion; }
            set { this.RaiseAndSetIfChanged(ref appVersion, value); }
        }

        /// <summary>
        /// Builds the rows again (the announcement title and immersive mode may have changed) and
        /// reads the user's name, image and the app version.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();
            var upper = new List<Model.MasterPageItem>();
            // In immersive mode the profile row is left out; the user header takes its place.
            if (!Helper.Instance.IsImmersive)
            {
                upper.Add(new Model.MasterPageItem { id = 1, Title = Strings.Profile, Icon = "user.png" });
            }
            upper.Add(new Model.MasterPageItem { id = 2, Title = Strings.Notifications, Icon = "notifications.png" });
            upper.Add(new Model.MasterPageItem { id = 3, Title = Helper.Instance.AnnouncementMenuString(), Icon = "announcement_gray.png" });
            upper.Add(new Model.MasterPageItem { id = 4, Title = Strings.Settings, Icon = "settings.png" });
            upper.Add(new Model.MasterPageItem { id = 5, Title = Strings.Help, Icon = "help_icon.png" });
            HamburgerList = upper;
            HamburgerTextList = new List<string> { Strings.ScanQR, Strings.Legal, Strings.SignOut };

            UserName = Helper.Instance.GetUserName();
            string url = Helper.Instance.GetAvatarUrl();
            if (avatarUrl == null || !avatarUrl.Equals(url))
            {
                // The bundled default is a file name; anything else is an absolute address.
                UserImage = url.Equals("profile_default.png") ? ImageSource.FromFile(url) : ImageSource.FromUri(new Uri(url));
                avatarUrl = url;
            }
            AppVersion = string.Format(Strings.App_Version1_0_0, Helper.Instance.getAppVersion());
        }

        /// <summary>
        /// Opens the screen of the row whose title is given (rows 1 to 8 of the drawer).
        /// </summary>
        public void Navigate(string title)
        {
            if (title == null)
            {
                return;
            }
            IPlatformServices platformServices = DependencyService.Get<IPlatformServices>();
            platformServices.trackState1("HamburgerPageVisited", null);
            var item = (HamburgerList ?? new List<Model.MasterPageItem>()).FirstOrDefault(i => i.Title == title);
            int id = item != null ? item.id
                : title == Strings.ScanQR ? 6
                : title == Strings.Legal ? 7
                : title == Strings.SignOut ? 8
                : 0;
            switch (id)
            {
                case 1:
                    _navService.PushAsync(new ProfilePageViewModel("", ""));
                    Helper.Instance.IsHomeTabCurrentTab = false;
                    break;
                case 2:
                    platformServices.trackState1("NotificationPageVisited", null);
                    _navService.PushAsync(new NotificationsPageViewModel());
                    Helper.Instance.IsHomeTabCurrentTab = false;
                    break;
                case 3:
                    // The lock makes the check and the set one step, so two quick choices cannot
                    // open two announcement pages.
                    lock (Helper.announcementPageLock)
                    {
                        if (!Helper.Instance.IsAnnouncementPageOpened())
                        {
                            Helper.Instance.SetIsAnnouncementPageOpened(true);
                            _navService.PushModalAsync(new AnnouncementPageViewModel(null, "Announcement Tab"));
                            Helper.Instance.IsHomeTabCurrentTab = false;
                        }
                    }
                    break;
                case 4:
                    platformServices.trackState1("PrivacyAgreementPageVisited", null);
                    _navService.PushAsync(new PrivacyAgreementPageViewModel());
                    Helper.Instance.IsHomeTabCurrentTab = false;
                    break;
                case 5:
                    platformServices.trackState1("LinksPageVisited", null);
                    _navService.PushAsync(new LinksPageViewModel());
                    Helper.Instance.IsHomeTabCurrentTab = false;
                    break;
                case 6:
                    if (Helper.Instance.CheckCameraPermission())
                    {
                        platformServices.trackState1("ScanQRPageVisited", null);
                        _navService.PushAsync(new CustomScanPageViewModel());
                    }
                    else
                    {
                        OpenSettingsPopup = true;
                    }
                    break;
                case 7:
                    platformServices.trackState1("LegalPageVisited", null);
                    _navService.PushAsync(new LegalPageViewModel());
                    Helper.Instance.IsHomeTabCurrentTab = false;
                    break;
                case 8:
                    // Reached after the page's confirmation.
                    platformServices.trackAction1("SignedOut", null);
                    HamburgerTextSelectedItem = null;
                    Helper.Instance.Signout();
                    break;
            }
        }
    }
}
