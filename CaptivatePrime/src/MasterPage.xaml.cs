/*
 * Builds a side drawer that sits beside a detail page in a master-detail layout and routes taps on
 * its rows to the matching screens. The constructor fills two lists of menu items keyed by numeric
 * id, sets the immersive or regular home screen as the detail, and hooks IsPresentedChanged so the
 * menu is rebuilt each time the drawer opens. Taps on either list reach one handler that switches
 * on the item id, pushes the matching view model through the navigation service from the Splat
 * locator, and records page visits through the platform services. While a tap is handled the page
 * is disabled. Afterwards it is re-enabled, the selection is cleared and the drawer is closed, and
 * the drawer's open state is copied into Helper each time.
 */
using System;
using FFImageLoading;
using FFImageLoading.Helpers;
using CaptivatePrime.Utils;
using Xamarin.Forms;
using Splat;
using ReactiveUI;
using System.Collections.Generic;
using Xamarin.Forms.Xaml;
using CaptivatePrime.Services;
using CaptivatePrime.ViewModels;
using System.Threading.Tasks;
using CaptivatePrime.Resources;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class MasterPage : MasterDetailPage
    {
        /// <summary>
        /// Items for navigationDrawerList, the upper list with icons. updateMenu swaps in new
        /// instances rather than changing this list in place.
        /// </summary>
        public List<Model.MasterPageItem> menuList { get; set; }
        /// <summary>
        /// Items for navigationDrawerList2, the lower text-only list below the divider: scan QR,
        /// legal and sign out.
        /// </summary>
        public List<Model.MasterPageItem> menuList2 { get; set; }

        public MasterPage()
        {
            InitializeComponent();
            menuList = new List<Model.MasterPageItem>();
            menuList2 = new List<Model.MasterPageItem>();
            // Each id must match a case in Handle_ItemTapped, or a tap on the row only runs the
            // common tail. Icon is an image file name bound only in the upper list's template; the
            // lower template shows Title alone.
            Model.MasterPageItem profileMenu = new Model.MasterPageItem { id = 1, Title = Strings.Profile, Icon = "user.png" };
            Model.MasterPageItem notificationMenu = new Model.MasterPageItem { id = 2, Title = Strings.Notifications, Icon = "notifications.png" };
            Model.MasterPageItem announcementMenu = new Model.MasterPageItem { id = 3, Title = Helper.Instance.AnnouncementMenuString(), Icon = "announcement_gray.png" };
            Model.MasterPageItem settingsMenu = new Model.MasterPageItem { id = 4, Title= Strings.Settings, Icon = "settings.png"};
            Model.MasterPageItem helpMenu = new Model.MasterPageItem { id = 5, Title = Strings.Help, Icon = "help_icon.png" };
            Model.MasterPageItem scanQrMenu = new Model.MasterPageItem { id = 6, Title = Strings.ScanQR, Icon = "" };
            Model.MasterPageItem legalMenu = new Model.MasterPageItem { id = 7, Title = Strings.Legal, Icon = "" };
            Model.MasterPageItem signoutMenu = new Model.MasterPageItem { id = 8, Title = Strings.SignOut, Icon = "" };
            // In immersive mode the profile row is left out, because the avatar header handled by
            // OnProfileTapped takes its place.
            if (!Helper.Instance.IsImmersive)
            {
                menuList.Add(profileMenu);
            }
            menuList.Add(notificationMenu);
            menuList.Add(announcementMenu);
            menuList.Add(settingsMenu);
            menuList.Add(helpMenu);
            menuList2.Add(scanQrMenu);
            menuList2.Add(legalMenu);
            menuList2.Add(signoutMenu);
            // Shows the drawer next to the detail in landscape and as a popover in portrait.
            MasterBehavior = MasterBehavior.SplitOnLandscape;
            navigationDrawerList.ItemsSource = menuList;
            navigationDrawerList2.ItemsSource = menuList2;
            // CheckIfImmersiveAsync is waited on synchronously so that Detail is set before the
            // constructor returns.
            if (Device.OS == TargetPlatform.iOS)
            {
                if(Helper.Instance.CheckIfImmersiveAsync().GetAwaiter().GetResult())
                    Detail = new BrandingNavigationPage(new HomeScreenImmersive(true));
                else
                    Detail = new BrandingNavigationPage(new HomeScreen(true));
            }
            else
            {
                if (Helper.Instance.CheckIfImmersiveAsync().GetAwaiter().GetResult())
                    Detail = new BrandingNavigationPage(new HomeScreenImmersive(true));
                else
                    Detail = new BrandingNavigationPage(new HomeScreen(true));
            }
            // The event fires on both open and close. updateMenu records the state every time but
            // rebuilds only when the drawer is open.
            this.IsPresentedChanged += (sender, e) => {
                this.updateMenu();
            };
            // App_Version1_0_0 is used as a composite format string, and the version from Helper
            // fills its placeholder.
            AppVersion.Text = string.Format(Strings.App_Version1_0_0, Helper.Instance.getAppVersion());
        }
        /// <summary>
        /// Field initializers run before the constructor body, so INavigationService must be
        /// registered in the Splat locator before a MasterPage is created.
        /// </summary>
        public INavigationService _navService = Locator.CurrentMutable.GetService<INavigationService>();

        /// <summary>
        /// Shared ItemTapped handler for both lists; e.Item is the MasterPageItem bound to the
        /// tapped row.
        /// </summary>
        async void Handle_ItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            var myselecteditem = e.Item as Model.MasterPageItem;
            IPlatformServices platfromServices = DependencyService.Get<IPlatformServices>();
            platfromServices.trackState1("HamburgerPageVisited", null);
            // Disabling the page ignores further taps while navigation starts. Every path must
            // turn it back on, including the early return in case 3 and the sign-out prompt in
            // case 8.
            IsEnabled = false;
            switch (myselecteditem.id)
            {
                case 1:
                    _navService.PushAsync(new ProfilePageViewModel("", ""));
                    Helper.Instance.IsHomeTabCurrentTab = false;
                    break;
                case 2:
                    platfromServices.trackState1("NotificationPageVisited", null);
                    _navService.PushAsync(new NotificationsPageViewModel());
                    Helper.Instance.IsHomeTabCurrentTab = false;
                    break;
                case 3:
                    // The lock makes the check and the set of the opened flag one step, so two
                    // quick taps cannot push two announcement modals.
                    lock (Helper.announcementPageLock)
                    {
                        if (!Helper.Instance.IsAnnouncementPageOpened())//if the announcement page is not already opened
                        {
                            Helper.Instance.SetIsAnnouncementPageOpened(true);//mark that the announcement page is open now
                            _navService.PushModalAsync(new AnnouncementPageViewModel(null, "Announcement Tab"));
                            Helper.Instance.IsHomeTabCurrentTab = false;
                        }
                        else//else do nothing
                        {
                            // This return skips the common tail, so it restores IsEnabled itself,
                            // and the selection and the drawer are left as they were.
                            IsEnabled = true;
                            return;
                        }
                    }
                    break;
                case 4:
                    // The item titled Settings (id 4) opens the privacy agreement page.
                    platfromServices.trackState1("PrivacyAgreementPageVisited", null);
                    _navService.PushAsync(new PrivacyAgreementPageViewModel());
                    Helper.Instance.IsHomeTabCurrentTab = false;
                    break;
                case 6:
                    try
                    {
                        // The scan flow runs only while the drawer is shown. Otherwise only the
                        // common tail runs.
                        if (IsPresented)
                        {
                            if (Utils.Helper.Instance.CheckCameraPermission())
                            {
                                platfromServices.trackState1("ScanQRPageVisited", null);
                                _navService.PushAsync(new CustomScanPageViewModel());
                            }
                            else
                            {
                                // DisplayAlert returns true when the user picks the accept button,
                                // here the one that opens the app settings.
                                if (await DisplayAlert(Strings.NoPermissionTitle, Strings.NoPermissionMessage, Strings.OpenAppSettings, Strings.Cancel))
                                {
                                    platfromServices.OpenAppSettings();
                                }
                            }
                            IsPresented = false;
                        }
                    }
                    catch(UnauthorizedAccessException)
                    {
                    }
                    break;
                case 7:
                    platfromServices.trackState1("LegalPageVisited", null);
                    _navService.PushAsync(new LegalPageViewModel());
                    Helper.Instance.IsHomeTabCurrentTab = false;
                    break;
                case 8:
                    // The sign-out action is tracked when the row is tapped, before the user
                    // confirms.
                    platfromServices.trackAction1("SignedOut", null);
                    bool answer = await DisplayAlert(Strings.SignOut, Strings.SignoutMessage, Strings.Yes, Strings.No);
                    // The page is re-enabled before the answer is acted on, so it is usable again
                    // after both Yes and No.
                    IsEnabled = true;
                    if (answer)
                        Helper.Instance.Signout();
                    break;
                case 5:
                    platfromServices.trackState1("LinksPageVisited", null);
                    _navService.PushAsync(new LinksPageViewModel());
                    Helper.Instance.IsHomeTabCurrentTab = false;
                    break;
            }
            // For the scan row the page stays disabled for about one second. For example, a tap at
            // t=0 ignores further taps until about t=1s, while the camera page or the permission
            // alert appears. The delay runs on a pool thread, so IsEnabled is set back through the
            // main thread.
            if (myselecteditem.id == 6)
            {
                Task.Run(async () =>
                {
                    await Task.Delay(1000);
                    Device.BeginInvokeOnMainThread(() => {
                        IsEnabled = true;
                    });
                });
            }
            else
            {
                IsEnabled = true;
            }
            ((ListView)sender).SelectedItem = null;
            // Setting IsPresented to false raises IsPresentedChanged, so updateMenu also runs and
            // records the closed state.
            IsPresented = false;
            Helper.Instance.SetHamburgerMenuOpened(IsPresented);
        }

        /// <summary>
        /// These hold the last avatar URL and name shown, so the image and label are set only when
        /// Helper returns a different value. A null value means nothing has been shown yet.
        /// </summary>
        private string _avatarUrl;
        private string _userName;

        private void updateMenu()
        {
            // The open state is written to Helper on close as well, before the early return.
            Helper.Instance.SetHamburgerMenuOpened(IsPresented);
            if (!IsPresented)
                return;
            if (Helper.Instance.IsImmersive)
            {
                UserProfile_hm.IsVisible = true;
                string userName = Helper.Instance.GetUserName();
                // If the drawer opens again with the same name, the label is not assigned again.
                if(_userName == null || !_userName.Equals(userName))
                {
                    userName_hm.Text = userName;
                    _userName = userName;
                }
                string userImageUrl = Helper.Instance.GetAvatarUrl();
                if(_avatarUrl == null || !_avatarUrl.Equals(userImageUrl))
                {
                    // This exact file name loads the bundled image. Any other value is parsed as
                    // an absolute URI, and new Uri throws UriFormatException for a relative
                    // string.
                    if (userImageUrl.Equals("profile_default.png"))
                        userImage_hm.Source = ImageSource.FromFile("profile_default.png");
                    else
                        userImage_hm.Source = ImageSource.FromUri(new Uri(userImageUrl));
                    _avatarUrl = userImageUrl;
                }
            }
            else
            {
                UserProfile_hm.IsVisible = false;
            }
            // A List raises no change events, so new lists are built and assigned to ItemsSource
            // below, which makes each ListView redraw.
            menuList = new List<Model.MasterPageItem>();
            menuList2 = new List<Model.MasterPageItem>();
            Model.MasterPageItem profileMenu = new Model.MasterPageItem { id = 1, Title = Strings.Profile, Icon = "user.png" };
            Model.MasterPageItem notificationMenu = new Model.MasterPageItem { id = 2, Title = Strings.Notifications, Icon = "notifications.png" };
            Model.MasterPageItem announcementMenu = new Model.MasterPageItem { id = 3, Title = Helper.Instance.AnnouncementMenuString(), Icon = "announcement_gray.png" };
            Model.MasterPageItem settingsMenu = new Model.MasterPageItem { id = 4, Title = Strings.Settings, Icon = "settings.png" };
            Model.MasterPageItem helpMenu = new Model.MasterPageItem { id = 5, Title = Strings.Help, Icon = "help_icon.png" };
            Model.MasterPageItem scanQrMenu = new Model.MasterPageItem { id = 6, Title = Strings.ScanQR, Icon = "" };
            Model.MasterPageItem legalMenu = new Model.MasterPageItem { id = 7, Title = Strings.Legal, Icon = "" };
            Model.MasterPageItem signoutMenu = new Model.MasterPageItem { id = 8, Title = Strings.SignOut, Icon = "" };
            // Id 9 matches no case, so tapping this blank padding row only runs the common tail.
            Model.MasterPageItem blankMenu = new Model.MasterPageItem { id = 9, Title = "", Icon = "" };
            if (!Helper.Instance.IsImmersive)
            {
                menuList.Add(profileMenu);
                // A negative top margin pulls the divider up by 7 units. In immersive mode on iOS
                // phones it is pushed down by 62 instead.
                listsDivider.Margin = new Thickness(0, -7, 0, 0);
            } else {
                if(Device.OS== TargetPlatform.iOS && Device.Idiom == TargetIdiom.Phone)
                {
                    listsDivider.Margin = new Thickness(0, 62, 0, 0);
                }
                else
                {
                    listsDivider.Margin = new Thickness(0, -7, 0, 0);
                }
            }
            menuList.Add(notificationMenu);
            menuList.Add(announcementMenu);
            menuList.Add(settingsMenu);
            menuList.Add(helpMenu);
            if (Helper.Instance.IsImmersive)
            {
                menuList.Add(blankMenu);
                // The -55 bottom margin equals the list's RowHeight of 55, so the space of the
                // added blank row is taken back.
                navigationDrawerList.Margin = new Thickness(0, 0, 0, -55);
            }
    
            menuList2.Add(scanQrMenu);
            menuList2.Add(legalMenu);
            menuList2.Add(signoutMenu);
            navigationDrawerList.ItemsSource = menuList;
            navigationDrawerList2.ItemsSource = menuList2;
            // The version label is refreshed on every open.
            AppVersion.Text = string.Format(Strings.App_Version1_0_0, Helper.Instance.getAppVersion());
        }

        /// <summary>
        /// Handles taps on the immersive avatar header, doing the same as case 1 of
        /// Handle_ItemTapped without the list selection reset.
        /// </summary>
        private void OnProfileTapped(object sender, EventArgs e)
        {
            IPlatformServices platfromServices = DependencyService.Get<IPlatformServices>();
            platfromServices.trackState1("HamburgerPageVisited", null);
            IsEnabled = false;
            _navService.PushAsync(new ProfilePageViewModel("", ""));
            Helper.Instance.IsHomeTabCurrentTab = false;
            // IsEnabled is restored as soon as the push call returns.
            IsEnabled = true;
            IsPresented = false;
            Helper.Instance.SetHamburgerMenuOpened(IsPresented);
        }
    }
}
