/*
 * Code-behind for an announcements screen that switches between a swipeable card deck and a list.
 * The view model holds the announcement collections and visibility flags. The constructor does two
 * things: it raises an alert whenever the view model's ErrorHandling flag turns true, and it
 * colors the toolbar from the stored account theme, fetching account info on a background task
 * when none is stored. Each toggle rebuilds CurrentAnnouncements from Announcements, and
 * ShowCardView or ShowListView then flips IsListVisible so the next tap goes the other way. While
 * the page is shown, a subscribed message marks the top announcement as not swipe-eligible.
 */
using System;
using CaptivatePrime.ViewModels;
using Xamarin.Forms;
using System.Reactive.Disposables;
using DLToolkit.Forms.Controls;
using ReactiveUI;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CaptivatePrime.Utils;
using Xamarin.Forms.Xaml;
using Splat;
using CaptivatePrime.Model;
using FormsVideoLibrary;
using CaptivatePrime.Services;
using System.Collections.Generic;
using System.Linq;
using CaptivatePrime.SwipeCardView;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnnouncementPage : CustomContentPage, IViewFor<AnnouncementPageViewModel>
    {
        /// <summary>
        /// Bindable backing store for ViewModel, with a null default and one-way binding.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(AnnouncementPageViewModel), typeof(AnnouncementPage), null, BindingMode.OneWay);
        /// <summary>
        /// Resolved from Splat's locator when the page is constructed, and used for modal push and
        /// pop.
        /// </summary>
        public INavigationService _navService = Locator.CurrentMutable.GetService<INavigationService>();

        public AnnouncementPage()
        {
            {
                InitializeComponent();
                // Only true values pass the filter, and the handler resets the flag to false on
                // the main thread before alerting, so a later true value raises the alert again.
                this.WhenAnyValue(e => e.ViewModel.ErrorHandling).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
                {
                    ViewModel.ErrorHandling = false;
                    DisplayAlert(CaptivatePrime.Resources.Strings.NoInternetConnection, CaptivatePrime.Resources.Strings.InternetTryAgain, CaptivatePrime.Resources.Strings.Ok);
                });

                // Stored account info colors the toolbar at once; without it the color is applied
                // after the fetch below.
                var accountInfo = Helper.Instance.getStoredAccountInfo();
                if (accountInfo != null)
                {
                    var theme = getThemeColor(accountInfo.ThemeData);
                    AnnouncementToolbar.BackgroundColor = Color.FromHex(theme);
                }
                else
                {
                    // The fetch runs off the UI thread, caches its result with
                    // setStoredAccountInfo, and must go through BeginInvokeOnMainThread to touch
                    // the toolbar.
                    Task.Run(new Action(async () =>
                    {
                        if (accountInfo == null)
                        {
                            accountInfo
                                = await DataStore.Instance.GetObjectAndUpdate<AccountInfo>("accountInfo", FetchFunctions.GetAccountInfo);
                            Helper.Instance.setStoredAccountInfo(accountInfo);
                        }
                        // If the fetch yields null, the toolbar keeps the color it already has.
                        if (accountInfo != null)
                        {
                            var themecolor = getThemeColor(accountInfo.ThemeData);
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                AnnouncementToolbar.BackgroundColor = Color.FromHex(themecolor);
                            });
                        }

                    }));

                }
            }
        }

        /// <summary>
        /// Reads "brandColor" from the theme JSON and falls back to "#004685" when the key is
        /// absent. For example, {"brandColor":"#FF0000"} gives "#FF0000" and {} gives "#004685". A
        /// non-JSON string makes JObject.Parse throw.
        /// </summary>
        private string getThemeColor(string themeData)
        {
            return Newtonsoft.Json.Linq.JObject.Parse(themeData)["brandColor"]?.ToString() ?? "#004685";
        }

        public AnnouncementPageViewModel ViewModel
        {
            get { return (AnnouncementPageViewModel)GetValue(ViewModelProperty); }
            // Setting ViewModel through this property also makes it the BindingContext, so the
            // XAML bindings follow it.
            set { SetValue(ViewModelProperty, value); BindingContext = ViewModel; }
        }

        /// <summary>
        /// Explicit IViewFor member for ReactiveUI; a value of another type makes the cast throw.
        /// </summary>
        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (AnnouncementPageViewModel)value; }
        }

        /// <summary>
        /// Toolbar toggle, ignored while more announcements are still being fetched.
        /// </summary>
        public void OnTileViewClicked(Object Sender, EventArgs e)
        {
            if (ViewModel.hasMoreAnnouncementsToFetch)
                return;
            if (!ViewModel.isAnnouncementOpenedFromNotification && ViewModel.Announcements.Count != 0)
            {
                UnreadLayout.IsVisible = true;
            }

            
            // CurrentAnnouncements is cleared and refilled from Announcements inside a refresh,
            // and the unread count is then recomputed from the refilled collection.
            AnnouncementList.BeginRefresh();
            ViewModel.CurrentAnnouncements.Clear();
            ViewModel.AddItemsUtil(ViewModel.CurrentAnnouncements, ViewModel.Announcements);
            AnnouncementList.EndRefresh();
            ViewModel.updateUnreadAnnouncementsCount(ViewModel.CurrentAnnouncements);
            var platformServices = DependencyService.Get<IPlatformServices>();
            // A true IsListVisible means the list is showing, so this branch switches to cards;
            // the tracked state names the view being opened.
            if (ViewModel.IsListVisible)
            {
                platformServices.trackState1("AnnouncementCardPageVisited", null);
                ShowCardView();
            }
            else
            {
                platformServices.trackState1("AnnouncementListViewVisited", null);
                ShowListView();
            }

        }

        /// <summary>
        /// Puts MarkedReadAnnouncement back at the front of Announcements, rebuilds
        /// CurrentAnnouncements and raises the unread count by one. The stored unread count is
        /// updated only when the page is not showing a single announcement.
        /// </summary>
        void Undo_Clicked(object sender, System.EventArgs e)
        {
            ViewModel.IsUndoLayoutVisible = false;
            ViewModel.IsUndoneLayoutVisible = true;
            ViewModel.Announcements.Insert(0, ViewModel.MarkedReadAnnouncement);
            ViewModel.CurrentAnnouncements.Clear();
            ViewModel.AddItemsUtil(ViewModel.CurrentAnnouncements, ViewModel.Announcements);
            ViewModel.UnreadAnnouncementsCount += 1;
            if (!ViewModel.isSingleAnnouncement)
                Helper.Instance.setUnreadAnnouncementCount(ViewModel.UnreadAnnouncementsCount);
            Helper.Instance.AnnouncementsCountInSession(Helper.Instance.AnnouncementsCountInSession() + 1);
            // A count of one means the restored item is the only announcement, so the read-later
            // control comes back.
            if (ViewModel.Announcements.Count == 1)
            {
                ViewModel.IsReadLaterVisible = true;

            }

            ViewModel.PatchAnnouncement(false);

            ViewModel.ShowEmptyMessage = false;
            // The callback returns false, so the timer fires once and hides the undone banner
            // after one second.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                ViewModel.IsUndoneLayoutVisible = false;
                return false;
            });


        }

        /// <summary>
        /// Flags the top announcement as not swipe-eligible before playback starts.
        /// </summary>
        void PlayVideo_Tapped(object sender, System.EventArgs e)
        {
            var platformServices = DependencyService.Get<IPlatformServices>();
            if (!(ViewModel.TopAnnouncement?.Announcement?.IsSwipeNotEligible  is true))
            {
                ViewModel.TopAnnouncement.Announcement.IsSwipeNotEligible = true;
            }

            // The second PlayVideo argument is false for "VIDEO" and true for any other content
            // type.
            if (ViewModel.TopAnnouncement.Announcement.ContentType == "VIDEO")
            {
                if (platformServices != null)
                    platformServices.PlayVideo(ViewModel.TopAnnouncement?.Announcement?.VideoUrl, false);
            }
            else
            {
                if (platformServices != null)
                    platformServices.PlayVideo(ViewModel.TopAnnouncement?.Announcement?.VideoUrl, true);
            }
        }

        /// <summary>
        /// Shows the card deck with rows 3 and 4 fixed at 50 units. The icon uses the black variant
        /// whenever the toolbar color is not white. IsListVisible is flipped rather than set, so
        /// this must run only while the list is showing for the flag to stay in step.
        /// </summary>
        private void ShowCardView()
        {
            AnnouncementCardView.IsVisible = true;
            AnnouncementList.IsVisible = false;
            // With announcements present the read-later control is shown; with none the unread
            // banner is hidden.
            if (ViewModel.Announcements.Count != 0)
            {
                ViewModel.IsReadLaterVisible = true;
            }
            else
            {
                UnreadLayout.IsVisible = false;
            }

            TileView.Source = ViewModel.ToolBarColor != Color.White ? "list_view_black.png" : "list_view.png";
            AnnouncementPageGrid.RowDefinitions[3].Height = new GridLength(50);
            AnnouncementPageGrid.RowDefinitions[4].Height = new GridLength(50);
            UnreadLayout.BackgroundColor = Color.FromHex("#EBEBEB");
            ViewModel.IsListVisible = !ViewModel.IsListVisible;
        }

        /// <summary>
        /// Mirror of ShowCardView: rows 3 and 4 size to content, read-later is hidden and
        /// IsListVisible is flipped back.
        /// </summary>
        private void ShowListView()
        {
            AnnouncementCardView.IsVisible = false;
            AnnouncementList.IsVisible = true;
            TileView.Source = ViewModel.ToolBarColor != Color.White ? "tile_view_black.png" : "tile_view.png";
            ViewModel.IsReadLaterVisible = false;
            AnnouncementPageGrid.RowDefinitions[3].Height = GridLength.Auto;
            AnnouncementPageGrid.RowDefinitions[4].Height = GridLength.Auto;
            UnreadLayout.BackgroundColor = Color.FromHex("#E1E0E0");
            ViewModel.IsListVisible = !ViewModel.IsListVisible;
        }

        /// <summary>
        /// The swipe menu item carries the announcement as its CommandParameter.
        /// </summary>
        private void ListItem_Swiped(System.Object sender, System.EventArgs e)
        {
            var pushNotificationData = ((Xamarin.Forms.MenuItem)sender).CommandParameter as PushNotificationData;
            // Only unread items are tracked, marked read and given an undo banner; swiping an
            // already-read item does nothing.
            if (!pushNotificationData.Read)
            {
                Dictionary<string, string> searchData = new Dictionary<string, string>();
                searchData.Add("AnnouncementMarkedReadFrom", "List View");
                DependencyService.Get<IPlatformServices>().trackAction1("AnnouncementRead", searchData);
                ViewModel.MarkAsRead(pushNotificationData);
                ViewModel.ShowUndoLayout();
            }
        }



        /// <summary>
        /// Opens the card deck starting at the tapped announcement, matched by Id.
        /// </summary>
        public void OnListViewItemTapped(Object Sender, ItemTappedEventArgs e)
        {
            UnreadLayout.IsVisible = false;
            PushNotificationData announcement = e.Item as PushNotificationData;
            var index = ViewModel.CurrentAnnouncements
                .Select((item, i) => new { Item = item, Index = i })
                .FirstOrDefault(x => x.Item.Id == announcement.Id).Index;
            // Works on a copy, so the live collection changes only once, when it is rebuilt below.
            ReactiveList<PushNotificationData> list
                =  new ReactiveList<PushNotificationData>(ViewModel.CurrentAnnouncements);
            // Rotating the first item to the end index times keeps the cyclic order. For example,
            // [A,B,C,D] with C tapped (index 2) becomes [C,D,A,B].
            for (int i = 0; i < index; i++)
            {
                var item = list.ElementAt(0);
                list.RemoveAt(0);
                list.Add(item);
            }

            ViewModel.CurrentAnnouncements.Clear();
            ViewModel.AddItemsUtil(ViewModel.CurrentAnnouncements, list);
            ViewModel.updateUnreadAnnouncementsCount(ViewModel.CurrentAnnouncements);
            ShowCardView();
            // Clears the list's selection after the switch to cards.
            AnnouncementList.SelectedItem = null;

        }


        /// <summary>
        /// Navigates to the page for the top announcement's LoId on a background task. It then
        /// marks the announcement page as closed and pops this modal.
        /// </summary>
        public void OpenLoCoursePage(Object Sender, EventArgs e)
        {
            Task.Run(async () =>
            {
                await Helper.Instance.NavigateToPage(ViewModel.TopAnnouncement.Announcement.LoId,
                                                     null, false, false, false);

                Helper.Instance.SetIsAnnouncementPageOpened(false);
                _navService.PopModalAsync();

            });
        }

        void ViewImageCommand(object sender, EventArgs e)
        {
            // Pushes a full-screen image view of the top announcement's ContentUrl as a modal.
            _navService.PushModalAsync(new FullScreenImageViewModel(ViewModel.TopAnnouncement.Announcement.ContentUrl));
        }

        void ReadLaterAnnouncement(object sender, EventArgs e)
        {
            
            // Playback is paused only for VIDEO and AUDIO content before the top announcement
            // moves to the end of the deck.
            switch(ViewModel.TopAnnouncement?.Announcement?.ContentType)
            {
                case "VIDEO":
                case "AUDIO":
                    DependencyService.Get<IPlatformServices>()?.PauseVideos();
                    break;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                ViewModel.updateAnnouncementToTheEnd();

            });
            // Records the read-later action in analytics under the "AnnouncementRead" action.
            Dictionary<string, string> searchData = new Dictionary<string, string>();
            searchData.Add("AnnouncementMarkedReadFrom", "Read Later");
            DependencyService.Get<IPlatformServices>().trackAction1("AnnouncementRead", searchData);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The subscription lives only while the page is shown; OnDisappearing removes it.
            MessagingCenter.Subscribe<string>(this, "AnnouncementContentViewStarted", (sender) =>
            {
                // Both levels are null-checked, so a message arriving before any announcement is
                // loaded is ignored.
                if (ViewModel.TopAnnouncement != null && ViewModel.TopAnnouncement.Announcement != null)
                {
                    if (!(ViewModel.TopAnnouncement?.Announcement?.IsSwipeNotEligible is true))
                    {

                        ViewModel.TopAnnouncement.Announcement.IsSwipeNotEligible = true;
                    }
                }

            });
        }


        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Unsubscribing here pairs with the subscribe in OnAppearing, so each appearance
            // leaves a single active handler.
            MessagingCenter.Unsubscribe<String>(this, "AnnouncementContentViewStarted");
        }
    }
}
