/*
 * Code-behind for a page that shows announcements as swipeable cards or as a list, and toggles
 * between the two layouts. The constructor sets the toolbar color from the account's theme JSON,
 * using stored account info or fetching it in the background. Tap, swipe, undo and read-later
 * handlers change the view model's Announcements and CurrentAnnouncements collections and send
 * analytics through the platform service. While the page is visible it listens for a
 * messaging-center signal that marks the top announcement as not swipe-eligible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using CaptivatePrime.SwipeCardView;
using CaptivatePrime.Utils;
using CaptivatePrime.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DemoPage : CustomContentPage, IViewFor<DemoPageViewModel>
    {
        /// <summary>
        /// Backs ViewModel. The property setter below also copies the value into BindingContext, so
        /// XAML bindings follow whichever view model is assigned.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(DemoPageViewModel), typeof(DemoPage), defaultValue: default(DemoPageViewModel), BindingMode.OneWay);
        /// <summary>
        /// Resolved from the Splat locator when the page is constructed. It is used later to push
        /// and pop modal pages.
        /// </summary>
        public INavigationService _navService = Locator.CurrentMutable.GetService<INavigationService>();

        public DemoPage()
        {
            {
                InitializeComponent();
                // When the view model raises ErrorHandling, the handler resets the flag first so
                // the next error fires again, then shows the alert on the main thread.
                this.WhenAnyValue(e => e.ViewModel.ErrorHandling).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
                {
                    ViewModel.ErrorHandling = false;
                    DisplayAlert(CaptivatePrime.Resources.Strings.NoInternetConnection, CaptivatePrime.Resources.Strings.InternetTryAgain, CaptivatePrime.Resources.Strings.Ok);
                });

                // With stored account info, the color is applied synchronously and the constructor
                // returns. Only when nothing is stored does the background fetch below run.
                var accountInfo = Helper.Instance.getStoredAccountInfo();
                if (accountInfo != null)
                {
                    var brandColor = getThemeColor(accountInfo.ThemeData);
                    AnnouncementToolbar.BackgroundColor = Color.FromHex(brandColor);
                    return;
                }
                Task.Run(async () =>
                {
                    if (accountInfo == null)
                    {
                        // Fetches the account info, then saves it through Helper so later pages
                        // can take the synchronous path above.
                        accountInfo = await DataStore.Instance.GetObjectAndUpdate<AccountInfo>("accountInfo", FetchFunctions.GetAccountInfo);
                        Helper.Instance.setStoredAccountInfo(accountInfo);
                    }
                    if (accountInfo != null)
                    {
                        var brandColor = getThemeColor(accountInfo.ThemeData);
                        // The fetch runs on a worker thread, so the toolbar update is sent back to
                        // the UI thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            AnnouncementToolbar.BackgroundColor = Color.FromHex(brandColor);
                        });
                    }
                });

            }
        }

        private string getThemeColor(string themeData)
        {
            // Malformed JSON makes JObject.Parse throw. A document without a brandColor key yields
            // the fixed fallback hex color.
            JObject customInfo = JObject.Parse(themeData);
            var color = customInfo["brandColor"]?.ToString();
            if (color == null)
            {
                color = "#004685";
            }
            return color;
        }

        public DemoPageViewModel ViewModel { get => (DemoPageViewModel)GetValue(ViewModelProperty); set { SetValue(ViewModelProperty, value); BindingContext = ViewModel; } }
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (DemoPageViewModel)value; }

        /// <summary>
        /// Ignored while the view model still has announcements to fetch. IsListVisible is read
        /// before ShowCardView or ShowListView flips it, so each tap switches to the other layout.
        /// </summary>
        public void OnTileViewClicked(object Sender, EventArgs e)
        {
            if (ViewModel.hasMoreAnnouncementsToFetch)
            {
                return;
            }

            if (!ViewModel.isAnnouncementOpenedFromNotification && ViewModel.Announcements.Count != 0)         
            {
                UnreadLayout.IsVisible = true;
            }

            // Recounts unread items from the current collection before either layout is shown.
            ViewModel.updateUnreadAnnouncementsCount(ViewModel.CurrentAnnouncements);
            var _platformService = DependencyService.Get<IPlatformServices>();
            if (ViewModel.IsListVisible)
            {
                _platformService.trackState1("AnnouncementCardPageVisited", null);
                ShowCardView();
            }
            else
            {
                _platformService.trackState1("AnnouncementListViewVisited", null);
                ShowListView();
            }
        }

        /// <summary>
        /// Reverses the last mark-as-read: the saved announcement goes back to the front of
        /// Announcements, and CurrentAnnouncements is rebuilt from that list.
        /// </summary>
        private void Undo_Clicked(object sender, EventArgs e)
        {
            ViewModel.IsUndoLayoutVisible = false;
            ViewModel.IsUndoneLayoutVisible = true;
            ViewModel.Announcements.Insert(0, ViewModel.MarkedReadAnnouncement);
            ViewModel.CurrentAnnouncements.Clear();
            ViewModel.AddItemsUtil(ViewModel.CurrentAnnouncements, ViewModel.Announcements);
            ViewModel.UnreadAnnouncementsCount += 1;
            if (!ViewModel.isSingleAnnouncement)
            {
                // The persisted unread count is updated only when the page is not showing a single
                // announcement. The session count is always incremented.
                Helper.Instance.setUnreadAnnouncementCount(ViewModel.UnreadAnnouncementsCount);
            }
            Helper.Instance.AnnouncementsCountInSession(Helper.Instance.AnnouncementsCountInSession() + 1);
            if (ViewModel.Announcements.Count == 1)
            {
                ViewModel.IsReadLaterVisible = true;
            }
            // Sends the announcement's read state back as unread after the local lists are
            // restored.
            ViewModel.PatchAnnouncement(false);
            ViewModel.ShowEmptyMessage = false;
            // Returning false stops the timer, so the "undone" banner hides once after one second.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                ViewModel.IsUndoneLayoutVisible = false;
                return false;
            });

        }

        private void PlayVideo_Tapped(object sender, EventArgs e)
        {
            IPlatformServices _platformServices = DependencyService.Get<IPlatformServices>();
            // If the flag is false it is set to true before playback starts. The null-conditional
            // chain makes a missing announcement produce true as well.
            if (!ViewModel.TopAnnouncement?.Announcement?.IsSwipeNotEligible ?? true)
            { 
                ViewModel.TopAnnouncement.Announcement.IsSwipeNotEligible = true;
            }
            
            // The second PlayVideo argument is false for VIDEO content and true for any other
            // type.
            if (ViewModel.TopAnnouncement.Announcement.ContentType == "VIDEO")
            {
                if (_platformServices != null)
                {
                    _platformServices.PlayVideo(ViewModel.TopAnnouncement?.Announcement?.VideoUrl, false);
                }
            }
            else
            {
                if (_platformServices != null)
                {
                    _platformServices.PlayVideo(ViewModel.TopAnnouncement?.Announcement?.VideoUrl, true);
                }
            }
        }

        /// <summary>
        /// Card layout: rows 3 and 4 get a fixed 50-unit height, and the toggle icon becomes the
        /// list icon that matches the toolbar color.
        /// </summary>
        private void ShowCardView()
        {
            AnnouncementCardView.IsVisible = true;
            if (ViewModel.Announcements.Count != 0)
            {
                ViewModel.IsReadLaterVisible = true;
            }
            else
            {
                UnreadLayout.IsVisible = false;
            }
            TileView.Source = (ViewModel.ToolBarColor == Color.White) ? "list_view.png" : "list_view_black.png";
            AnnouncementPageGrid.RowDefinitions[3].Height = new GridLength(50);
            AnnouncementPageGrid.RowDefinitions[4].Height = new GridLength(50);
            UnreadLayout.BackgroundColor = Color.FromHex("#EBEBEB");
            // Flips the flag instead of setting it, so callers must reach this method only from
            // the list state.
            ViewModel.IsListVisible = !ViewModel.IsListVisible;
        }

        /// <summary>
        /// List layout: rows 3 and 4 return to Auto height, and Read Later is hidden.
        /// </summary>
        private void ShowListView()
        {
            AnnouncementCardView.IsVisible = false;
            TileView.Source = (ViewModel.ToolBarColor == Color.White) ? "tile_view.png" : "tile_view_black.png";
            ViewModel.IsReadLaterVisible = false;
            AnnouncementPageGrid.RowDefinitions[3].Height = GridLength.Auto;
            AnnouncementPageGrid.RowDefinitions[4].Height = GridLength.Auto;
            UnreadLayout.BackgroundColor = Color.FromHex("#E1E0E0");
            ViewModel.IsListVisible = !ViewModel.IsListVisible;
        }

        private void ListItem_Swiped(object sender, EventArgs e)
        {
            // The swiped row's announcement arrives as the menu item's CommandParameter. Read
            // items are ignored.
            var item = ((MenuItem)sender).CommandParameter as PushNotificationData;
            if (!item.Read)
            {
                Dictionary<string, string> tempParam = new Dictionary<string, string>();
                // Records that the read came from the list view, then marks the item read and
                // shows the undo bar.
                tempParam.Add("AnnouncementMarkedReadFrom", "List View");
                DependencyService.Get<IPlatformServices>().trackAction1("AnnouncementRead", tempParam);

                ViewModel.MarkAsRead(item);
                ViewModel.ShowUndoLayout();
            }
        }

        public void OnListViewItemTapped(object Sender, ItemTappedEventArgs e)
        {

            UnreadLayout.IsVisible = false;
            int index = 0;
            var announcement = e.Item as PushNotificationData;
            // Finds the tapped item's position by matching Id.
            index = ViewModel.CurrentAnnouncements.Select((item, i) =>
            {
                return new { Item = item, Index = i };
            }).FirstOrDefault(x => x.Item.Id == announcement.Id).Index;
            ReactiveList<PushNotificationData> tempPush = new ReactiveList<PushNotificationData>(ViewModel.CurrentAnnouncements);
            // Rotates the copy left by that index so the tapped item comes first while the order
            // is otherwise kept. For example, [A,B,C,D] with C tapped (index 2) becomes [C,D,A,B].
            for (var i = 0; i < index; i++)
            {
                var temp = tempPush.ElementAt(0);
                tempPush.RemoveAt(0);
                tempPush.Add(temp);
            }
            ViewModel.CurrentAnnouncements.Clear();
            // Replaces the contents of the bound collection in place and recounts unread items
            // before switching to cards.
            ViewModel.AddItemsUtil(ViewModel.CurrentAnnouncements, tempPush);
            ViewModel.updateUnreadAnnouncementsCount(ViewModel.CurrentAnnouncements);
            ShowCardView();
        }

        public void OpenLoCoursePage(object Sender, EventArgs e)
        {
            // Navigates to the learning object of the top announcement, then clears the
            // opened-page flag and closes this modal. This runs on a background task.
            Task.Run(async () =>
            {
                await Helper.Instance.NavigateToPage(ViewModel.TopAnnouncement.Announcement.LoId);
                Helper.Instance.SetIsAnnouncementPageOpened(false);
                _navService.PopModalAsync();
            });
        }

        private void ViewImageCommand(object sender, EventArgs e)
        {
            // Opens the top announcement's image in a full-screen modal.
            _navService.PushModalAsync(new FullScreenImageViewModel(ViewModel.TopAnnouncement.Announcement.ContentUrl));
        }

        private void ReadLaterAnnouncement(object sender, EventArgs e)
        {
            var contentType = ViewModel.TopAnnouncement?.Announcement?.ContentType;
            if(contentType != null)
            { 
                // Audio and video are paused before the card moves, so playback does not continue
                // behind the next card.
                if (contentType.Equals("VIDEO") || contentType.Equals("AUDIO"))
                {
                    DependencyService.Get<IPlatformServices>()?.PauseVideos();
                }
            }
            Device.BeginInvokeOnMainThread(() =>
                {
                    // Moves the top announcement to the end of the queue on the UI thread. The
                    // analytics event below is sent without waiting for that move.
                    ViewModel.updateAnnouncementToTheEnd();
                }
            );
            Dictionary<string, string> tempParam = new Dictionary<string, string>();
            tempParam.Add("AnnouncementMarkedReadFrom", "Read Later");
            DependencyService.Get<IPlatformServices>().trackAction1("AnnouncementRead", tempParam);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Subscribed on appearing and removed in OnDisappearing, so the handler acts only
            // while the page is shown.
            MessagingCenter.Subscribe<string>(this, "AnnouncementContentViewStarted", sender =>
            {
                // When announcement content starts, the top announcement is flagged as not
                // swipe-eligible. This is the same flag PlayVideo_Tapped sets.
                if (ViewModel.TopAnnouncement != null && ViewModel.TopAnnouncement.Announcement != null)
                { 
                    if (!ViewModel.TopAnnouncement?.Announcement?.IsSwipeNotEligible ?? true)
                    {
                        ViewModel.TopAnnouncement.Announcement.IsSwipeNotEligible = true;
                    }
                }
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Must use the same sender type and message name as the subscription in OnAppearing
            // for the handler to be removed.
            MessagingCenter.Unsubscribe<string>(this, "AnnouncementContentViewStarted");
        }
    }
}
